/*
 * Keeps a registry of railroad nodes keyed by name, refusing a second node with a name already
 * held and refusing to remove a name it does not hold. The nested SavedNodeRepository is a
 * serializable snapshot that stores one SavedNodeReference per node. Its Load copies the active
 * flag, speed index and switch connections back onto nodes found by name in a repository. Load
 * expects those nodes to be registered already, and it logs and skips any saved name it cannot
 * find.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using UnityEngine;

namespace Game
{
    public class NodeRepository
    {
        /// <summary>
        /// Static, so it is shared by every repository, and Clear on any instance resets it to
        /// zero.
        /// </summary>
        public static int NodeNum;
        private readonly Dictionary<string, Node> nodes = new Dictionary<string, Node>();

        /// <summary>
        /// Returns null instead of throwing for an unknown name, which lets GetSavedNode report a
        /// missing node without an exception.
        /// </summary>
        public Node GetNodeByName(string nodeName) => nodes.ContainsKey(nodeName) ? nodes[nodeName] : null;
        
        public void AddNode(Node node)
        {
            // The name is the key, so two distinct node objects with the same Name cannot both be
            // registered.
            if (nodes.ContainsKey(node.Name))
            {
                throw new ArgumentException($"Node: {node.Name} is already in node repository");
            }
            
            nodes.Add(node.Name, node);
        }

        public void RemoveNode(Node node)
        {
            if (!nodes.ContainsKey(node.Name))
            {
                throw new ArgumentException($"Node: {node.Name} not found in node repository");
            }
            
            nodes.Remove(node.Name);
        }

        public void Clear()
        {
            // Each node is destroyed as a Unity object before the map is emptied, so cleared nodes
            // do not stay in the scene.
            nodes.ForEach(entry => UnityEngine.Object.Destroy(entry.Value));
            nodes.Clear();
            NodeNum = 0;
        }

        public List<Node> GetNodes()
        {
            return nodes.Values.ToList();
        }

        [Serializable]
        public class SavedNodeRepository
        {
            private readonly List<SavedNodeReference> nodes;
            public SavedNodeRepository(NodeRepository nodeRepository)
            {
                // Captured once at construction, so changes made to the nodes after this point are
                // not in the snapshot.
                nodes = nodeRepository.nodes.Values.Select(node => new SavedNodeReference(node)).ToList();
            }

            public void Load(NodeRepository nodeRepository)
            {
                nodes.ForEach(savedNode =>
                {
                    Node node = GetSavedNode(nodeRepository, savedNode.Name);
                    // A name missing from the target repository skips only this entry, and the
                    // rest still load.
                    if (node == null) return;
                    
                    node.Active = savedNode.Active;

                    if (node is Track track)
                        track.MaxSpeedIdx = savedNode.MaxSpeedIdx;
                    
                    // The saved connection list is read as exactly two names, index 0 and index 1.
                    // A name that cannot be resolved is passed to SetConnected as null.
                    if (node is Switch switchA && savedNode.Connected != null)
                    {
                        switchA.SetConnected(
                            GetSavedNode(nodeRepository, savedNode.Connected[0]) as Connection, 
                            GetSavedNode(nodeRepository, savedNode.Connected[1]) as Connection);
                    }
                        
                    // Refreshes the node's board representation only if it has one, so the loaded
                    // state becomes visible.
                    node.GetBoardNode()?.Refresh();
                });
            }
        
            /// <summary>
            /// Logs the miss instead of throwing, so a save taken from a different board loads
            /// partially.
            /// </summary>
            private Node GetSavedNode(NodeRepository nodeRepository, string name)
            {
                Node node = nodeRepository.GetNodeByName(name);
                if (node == null)
                {
                    Debug.Log($"Saved node not found in loaded board: {name}");
                    return null;
                }
                return node;
            }
        }
    }
}
