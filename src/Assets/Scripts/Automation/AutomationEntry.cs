/*
 * Base for automation steps tied to one railroad node, with a polymorphic saved form that each
 * subclass extends. Subclasses restore their own fields after calling base Load, which restores
 * the node from its saved reference.
 */
using System;
using Game.Railroad;
using UnityEngine;

namespace Game.Automation
{
    public abstract class AutomationEntry
    {
        [Serializable]
        public abstract class SavedAutomationEntry
        {
            protected readonly SavedNodeReference node;

            protected SavedAutomationEntry(AutomationEntry entry)
            {
                this.node = new SavedNodeReference(entry.Node);
            }

            public abstract AutomationEntry Load();

            /// <summary>
            /// Subclass overrides call this first, so the node is resolved before their own fields
            /// are restored.
            /// </summary>
            protected virtual void Load(AutomationEntry entry)
            {
                entry.Node = this.node.GetNode();
            }
        }

        public Node Node;

        protected AutomationEntry(Node node)
        {
            this.Node = node;
        }
        
        public abstract string GetState();
        public abstract void UpdateState(Node node);
        public abstract SavedAutomationEntry ToSave();
    }
}
