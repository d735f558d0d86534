/*
 * Shows a short pooled text and starts an animation that scrolls it upward at normal or slower
 * speed. The overloads differ only in where the position comes from. The Vector3 overload sets the
 * local position directly. The Vector2 overload maps board coordinates through
 * GameBoard.ScalePoint and keeps the instance's current height. The overload without a prefab uses
 * the current GameController's prefab.
 */
using Pool;
using TMPro;
using UnityEngine;

namespace Game.Board
{
    public class ScrollText : PooledObject
    {
        public TextMeshPro Text;
        public Animator Animator;

        public static ScrollText ShowText(string text, Vector3 position, bool slower = false)
        {
            return ShowText(GameController.Current.ScrollTextPrefab, text, position, slower);
        }
        
        public static ScrollText ShowText(ScrollText prefab, string text, Vector3 position, bool slower = false)
        {
            ScrollText scrollText = prefab.GetPooledInstance<ScrollText>();
            if (slower)
                scrollText.SetTextSlower(text);
            else
                scrollText.SetText(text);
            scrollText.transform.localPosition = position;
            return scrollText;
        }
        
        public static ScrollText ShowText(ScrollText prefab, string text, Vector2 position, bool slower = false)
        {
            ScrollText scrollText = prefab.GetPooledInstance<ScrollText>();
            if (slower)
                scrollText.SetTextSlower(text);
            else
                scrollText.SetText(text);
            // Passes the instance's current local y, so only the board X/Y position changes.
            scrollText.transform.localPosition = GameBoard.ScalePoint(position, scrollText.transform.localPosition.y);
            return scrollText;
        }

        public void SetText(string text)
        {
            Text.SetText(text);
            // The state names passed to Animator.Play must exist in the animator controller.
            Animator.Play("ScrollTextUp");
        }

        public void SetTextSlower(string text)
        {
            Text.SetText(text);
            Animator.Play("ScrollTextUpSlower");
        }

    }
}
