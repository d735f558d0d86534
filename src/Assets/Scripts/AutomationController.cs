/*
 * Records and replays routing automation for trains. While an automation is being edited, clicks
 * on stations, trains, semaphores and switches arrive here. Station and train clicks fill in the
 * automation's target if it is waiting for one. Semaphore and switch clicks perform the normal
 * routing action and then record the node's resulting state as an entry. When a train stops,
 * TrainStopped or CheckForOtherTrainStopped selects matching automations and replays their entries
 * through ExecuteTrainStopAutomation. CurrentlyEditedAutomation is the state shared by every
 * editing method.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Automation;
using Game.Contract;
using Game.Railroad;
using Game.Schedule;
using UnityEngine;

namespace Game
{
    public class AutomationController : MonoBehaviour
    {
        public InputControl.InputController InputController;
        public InputControl.RoutingInputController RoutingInputController;
        public ManualRoutingController ManualRoutingController;

        public TrainAutomation CurrentlyEditedAutomation;

        /// <summary>
        /// A null automation is accepted; it still switches the input mode and only skips marking
        /// the automation as selected.
        /// </summary>
        public void AutomationModeOn(TrainAutomation automation)
        {
            CurrentlyEditedAutomation = automation;
            InputController.AutomationMode();

            if (CurrentlyEditedAutomation != null)
            {
                CurrentlyEditedAutomation.Selected = true;
            }
        }

        /// <summary>
        /// Only the input mode changes here; CurrentlyEditedAutomation keeps its value.
        /// </summary>
        public void AutomationModeOff()
        {
            InputController.RoutingMode();
        }

        /// <summary>
        /// The new automation becomes the edited one and is added to the contract's list at once,
        /// so it stays on the contract even if editing is abandoned.
        /// </summary>
        public TrainAutomation NewTrainAutomation(Contract.Contract contract, TrainAutomation.AutomationType automationType)
        {
            TrainAutomation automation = new TrainAutomation(automationType);
            CurrentlyEditedAutomation = automation;
            contract.Automation.Add(automation);
            return automation;
        }

        public void StationClicked(Station station)
        {
            // Does nothing unless an automation is being edited and waiting for a station. The
            // flag is cleared after one pick, so later station clicks no longer change the target.
            if (CurrentlyEditedAutomation == null || CurrentlyEditedAutomation.SelectingStation == false) return;

            CurrentlyEditedAutomation.Station = station;
            CurrentlyEditedAutomation.SelectingStation = false;
        }

        public void TrainSelected(ScheduledTrain train)
        {
            if (CurrentlyEditedAutomation == null || CurrentlyEditedAutomation.SelectingTrain == false) return;

            // Stores the clicked train's contract, not the train itself, because
            // CheckForOtherTrainStopped compares OtherTrain against a contract.
            CurrentlyEditedAutomation.OtherTrain = train.Contract;
            CurrentlyEditedAutomation.SelectingTrain = false;
        }

        public void SemaphoreClicked(Semaphore semaphore)
        {
            if (CurrentlyEditedAutomation == null) return;

            // The routing click runs first, so the entry recorded next captures the semaphore's
            // state after the click.
            RoutingInputController.SemaphoreLeftClicked(semaphore.BoardSemaphore);
            UpdateEntry(semaphore, typeof(ManualSemaphoreAutomationEntry));
            // When the semaphore ends up allocated, every switch on its path to the next semaphore
            // is also recorded, so replay can set those switches again before reallocating.
            if (semaphore.AllocationState == Node.State.Allocated)
            {
                semaphore.PathToNextSemaphore().Select(node => node as Switch).Where(swich => swich != null).ForEach(swich =>
                {
                    UpdateEntry(swich, typeof(SwitchAutomationEntry));
                });
            }
        }

        public void SwitchClicked(Switch swich)
        {
            if (CurrentlyEditedAutomation == null) return;

            RoutingInputController.SwitchLeftClicked(swich.BoardSwitch);
            UpdateEntry(swich, typeof(SwitchAutomationEntry));
        }

        /// <summary>
        /// Finds an existing entry by node equality. The first click on a node creates an entry of
        /// the given type through a constructor that takes the node, and later clicks call
        /// UpdateState on that entry. CreateInstance throws if the type has no such constructor.
        /// </summary>
        public void UpdateEntry<T>(T node, System.Type type) where T : Node
        {
            AutomationEntry automationEntry = CurrentlyEditedAutomation.Entries.FirstOrDefault(entry => Equals(entry.Node, node));
            if (automationEntry == null)
            {
                AutomationEntry newEntry = (AutomationEntry) System.Activator.CreateInstance(type, new object[] { node });
                CurrentlyEditedAutomation.Entries.Add(newEntry);
            }
            else
            {
                automationEntry.UpdateState(node);
            }
        }

        /// <summary>
        /// Replays entries of OtherStation automations whose station is this track's station and
        /// whose OtherTrain is the given contract. Unlike TrainStopped, it does not prune entries
        /// on destroyed nodes first.
        /// </summary>
        public void CheckForOtherTrainStopped(List<TrainAutomation> automation, Contract.Contract contract, Track track)
        {
            List<AutomationEntry> stopEntries = automation.Where(
                    trainAutomation =>
                        trainAutomation.Type == TrainAutomation.AutomationType.OtherStation && trainAutomation.Entries.Count > 0)
                .Where(trainAutomation => trainAutomation.Station != null && trainAutomation.OtherTrain != null)
                .Where(trainAutomation => trainAutomation.Station.Equals(track.Station) && trainAutomation.OtherTrain.Equals(contract))
                .SelectMany(trainAutomation => trainAutomation.Entries).ToList();

            ExecuteTrainStopAutomation(stopEntries);
        }

        public void TrainStopped(List<TrainAutomation> automation, Track track)
        {
            // Entries whose nodes were destroyed are removed before filtering, so replay never
            // acts on removed pieces of track.
            automation.ForEach(RemoveInvalidEntries);
            
            List<AutomationEntry> stopEntries = automation.Where(trainAutomation =>
                    trainAutomation.Type == TrainAutomation.AutomationType.StationStop && trainAutomation.Entries.Count > 0)
                .Where(trainAutomation => trainAutomation.Station != null && trainAutomation.Station.Equals(track.Station))
                .SelectMany(trainAutomation => trainAutomation.Entries).ToList();

            ExecuteTrainStopAutomation(stopEntries);
        }

        /// <summary>
        /// Runs three passes in order. First, manual semaphores are released so their paths free
        /// up. Second, each free switch is set to its recorded connection, and semaphore allocation
        /// is refreshed after each one. Third, each manual semaphore is brought to its recorded
        /// state. Switches that are not free are left as they are.
        /// </summary>
        private void ExecuteTrainStopAutomation(List<AutomationEntry> automationEntries)
        {
            automationEntries.Select(entry => entry as ManualSemaphoreAutomationEntry).Where(entry => entry != null)
                .ForEach(entry =>
                {
                    // Semaphores that are not manual are skipped in both semaphore passes.
                    if (((Semaphore) entry.Node).Type != Semaphore.SemaphoreType.Manual) return;
                    ManualRoutingController.DeallocateSemaphore((Semaphore) entry.Node);
                });
            
            automationEntries.Select(entry => entry as SwitchAutomationEntry).Where(entry => entry != null)
                .ForEach(entry =>
                {
                    // Connected holds the two recorded connection ends that the switch is set to.
                    if (entry.Node.AllocationState != Node.State.Free) return;
                    
                    ((Switch)entry.Node).SetConnected(entry.Connected[0], entry.Connected[1]);
                    ManualRoutingController.RefreshSemaphoreAllocation();
                });
            
            automationEntries.Select(entry => entry as ManualSemaphoreAutomationEntry).Where(entry => entry != null)
                .ForEach(entry =>
                {
                    if (((Semaphore) entry.Node).Type != Semaphore.SemaphoreType.Manual) return;
                    // A semaphore already in its recorded state is not touched again.
                    if (entry.Node.AllocationState == entry.State) return;

                    if (entry.State == Node.State.Allocated)
                    {
                        ManualRoutingController.AllocateSemaphore((Semaphore)entry.Node);
                    }
                    else
                    {
                        ManualRoutingController.DeallocateSemaphore((Semaphore)entry.Node);
                    }
                });
        }

        private static void RemoveInvalidEntries(TrainAutomation automation)
        {
            automation.Entries.RemoveAll(entry => entry.Node.Destroyed);
        }
    }
}
