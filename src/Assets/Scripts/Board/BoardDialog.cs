/*
 * Sizes a dialog's background sprite to fit its text and moves the dialog over a given board
 * point.
 */
using TMPro;
using UnityEngine;

namespace Game.Board
{
    public class BoardDialog : MonoBehaviour
    {
        public TextMeshPro DialogText;
        public SpriteRenderer SpriteRenderer;


        public void UpdateContent(Vector3 pointsTo, string displayedText)
        {
            DialogText.SetText(displayedText);
            // Rebuilds the text mesh now so the bounds read next fit the new text; 200 by 50
            // bounds give a 320 by 170 sprite.
            DialogText.ForceMeshUpdate();

            Vector3 renderSize = DialogText.GetComponent<Renderer>().bounds.size;

            Vector3 scaledPoint = new Vector3(pointsTo.x, transform.position.y, pointsTo.z);

            SpriteRenderer.size = new Vector2(renderSize.x + 120f, renderSize.z + 120f);
            transform.position = scaledPoint;
        }
    }
}
