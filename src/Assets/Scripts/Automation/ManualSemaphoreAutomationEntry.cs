/*
 * Automation entry that records the allocation state of a semaphore and reports it as "Green" when
 * allocated or "Red" otherwise. The saved form stores the node reference and that state. Loading
 * builds the entry from the resolved semaphore and then replaces the state with the saved one, so
 * the restored value wins over the semaphore's live state.
 */
using System;
using Game.Railroad;
using UnityEngine;

namespace Game.Automation
{
    public class ManualSemaphoreAutomationEntry : AutomationEntry
    {
        [Serializable]
        public class SavedManualSemaphoreAutomationEntry : SavedAutomationEntry
        {
            private readonly Node.State state;
    
            public SavedManualSemaphoreAutomationEntry(AutomationEntry entry) : base(entry)
            {
                this.state = ((ManualSemaphoreAutomationEntry) entry).State;
            }
    
            public override AutomationEntry Load()
            {
                // The constructor reads AllocationState, so the resolved node must be a non-null
                // Semaphore.
                var entry = new ManualSemaphoreAutomationEntry(this.node.GetNode() as Semaphore);
                this.Load(entry);
                return entry;
            }
    
            protected override void Load(AutomationEntry entry)
            {
                base.Load(entry);
                ((ManualSemaphoreAutomationEntry) entry).State = this.state;
            }
        }

        public Node.State State;

        public ManualSemaphoreAutomationEntry(Semaphore node) : base(node)
        {
            // Starts out mirroring the semaphore's current allocation state.
            this.State = node.AllocationState;
        }

        public override string GetState()
        {
            return this.State == Node.State.Allocated ? "Green" : "Red";
        }

        /// <summary>
        /// Refreshes the stored state from the given node, which must be a Semaphore or the cast
        /// throws.
        /// </summary>
        public override void UpdateState(Node node)
        {
            this.State = ((Semaphore)node).AllocationState;
        }

        public override SavedAutomationEntry ToSave()
        {
            return new SavedManualSemaphoreAutomationEntry(this);
        }
    }
}
