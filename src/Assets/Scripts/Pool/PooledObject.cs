using System.Collections.Generic;
using UnityEngine;

namespace Pool
{
    /// <summary>
    /// An object that is reused instead of destroyed: instances are taken from their prefab and returned to it.
    /// </summary>
    public class PooledObject : MonoBehaviour
    {
        private PooledObject prefab;
        private Stack<PooledObject> pool;

        /// <summary>
        /// Called on a prefab: reactivates an instance returned to the pool, or creates a new one.
        /// </summary>
        public T GetPooledInstance<T>() where T : PooledObject
        {
            if (pool == null)
            {
                pool = new Stack<PooledObject>();
            }

            PooledObject instance = null;
            while (instance == null && pool.Count > 0)
            {
                instance = pool.Pop();
            }

            if (instance == null)
            {
                instance = Instantiate(this);
                instance.prefab = this;
            }

            instance.gameObject.SetActive(true);
            return (T) instance;
        }

        public void ReturnToPool()
        {
            if (prefab == null)
            {
                Destroy(gameObject);
                return;
            }

            gameObject.SetActive(false);
            prefab.pool.Push(this);
        }
    }
}
