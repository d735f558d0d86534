/*
 * Clear resets the local y of this object to 0 and returns the parent ScrollText, found in Awake,
 * to its pool. This way a reused instance starts again from its base height.
 */
using Pool;
using UnityEngine;

namespace Game.Board
{
    public class ScrollTextAnimation : PooledObject
    {
        private ScrollText scrollText;

        private void Awake()
        {
            scrollText = GetComponentInParent<ScrollText>();
        }

        public void Clear()
        {
            transform.localPosition = new Vector3(transform.localPosition.x, 0, transform.localPosition.z);
            scrollText.ReturnToPool();
        }
    }
}
