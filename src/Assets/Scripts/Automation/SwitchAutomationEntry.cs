/*
 * Automation entry that records which connections a switch currently links, saved as a list of
 * node references and restored into a Connection array. Loading first builds the entry from the
 * resolved switch, then replaces Connected with the saved connections, so the saved set wins over
 * the switch's live state. GetState returns an empty string, so this entry has no displayed state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using UnityEngine;

namespace Game.Automation
{
    public class SwitchAutomationEntry : AutomationEntry
    {
        [Serializable]
        public class SwitchSemaphoreAutomationEntry : SavedAutomationEntry
        {
            private readonly List<SavedNodeReference> connected;
    
            public SwitchSemaphoreAutomationEntry(AutomationEntry entry) : base(entry)
            {
                this.connected = ((SwitchAutomationEntry)entry)
                    .Connected
                    .Select(connection => new SavedNodeReference(connection))
                    .ToList();
            }
    
            public override AutomationEntry Load()
            {
                var entry = new SwitchAutomationEntry(this.node.GetNode() as Switch);
                this.Load(entry);
                return entry;
            }
    
            protected override void Load(AutomationEntry entry)
            {
                base.Load(entry);
                ((SwitchAutomationEntry) entry).Connected = this.connected
                    .Select(reference => reference.GetNode() as Connection)
                    .ToArray();
            }
        }

        public Connection[] Connected;

        public SwitchAutomationEntry(Switch node) : base(node)
        {
            // Starts from the switch's current connections.
            this.Connected = node.Connected;
        }

        public override string GetState()
        {
            return string.Empty;
        }

        /// <summary>
        /// Reads from the entry's own Node field, not from the argument.
        /// </summary>
        public override void UpdateState(Node node)
        {
            this.Connected = ((Switch)Node).Connected;
        }

        public override SavedAutomationEntry ToSave()
        {
            return new SwitchSemaphoreAutomationEntry(this);
        }
    }
}
