/*
 * A serializable snapshot of a node, keyed by its name, with its active flag, a track's speed
 * index and a switch's two connected node names; GetNode looks the live node up again by that
 * name.
 */
using System;

namespace Game.Railroad {
    [Serializable]
    public class SavedNodeReference {
        public readonly string Name;
        public readonly bool Active;
        public readonly int MaxSpeedIdx;
        public readonly string[] Connected;

        public SavedNodeReference(Node node) {
            Name = node.Name;
            Active = node.Active;
            if (node is Track track) {
                MaxSpeedIdx = track.MaxSpeedIdx;
            }

            if (node is Switch nodeSwitch) {
                // Connected stays null unless both switch sides are set, and MaxSpeedIdx stays 0
                // for non-tracks.
                if (nodeSwitch.Connected[0] != null && nodeSwitch.Connected[1] != null) {
                    Connected = new string[2];
                    Connected[0] = nodeSwitch.Connected[0].Name;
                    Connected[1] = nodeSwitch.Connected[1].Name;
                }
            }
        }

        public Node GetNode() {
            return GameController.NodeRepository.GetNodeByName(Name);
        }
    }
}
