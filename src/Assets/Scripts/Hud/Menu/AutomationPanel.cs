/*
 * Lists the automations of one contract as AutomationPanelItem rows under ItemsHolder. Assigning
 * Contract rebuilds the rows at once. After that, Update keeps a copy of Contract.Automation from
 * the previous frame and rebuilds when the list differs, so changes made elsewhere reach the UI
 * one frame later. New entries come from AutomationController and go straight into station
 * selection.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Automation;
using Game.Contract;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

namespace Game.Hud.Menu
{
    public class AutomationPanel : MonoBehaviour
    {
        [FormerlySerializedAs("AutomationPanelItem")] public AutomationPanelItem AutomationPanelItem;
        [FormerlySerializedAs("AutomationController")] public AutomationController AutomationController;
        [FormerlySerializedAs("ItemsHolder")] public GameObject ItemsHolder;
        [FormerlySerializedAs("TrainName")] public TextMeshProUGUI TrainName;

        private Contract.Contract contract;

        /// <summary>
        /// Snapshot of Contract.Automation from the last Update; null until the first frame, so no
        /// rebuild happens then.
        /// </summary>
        private List<TrainAutomation> trainAutomations;

        public Contract.Contract Contract
        {
            get { return contract; }
            set
            {
                contract = value;
                RecreateItems();
            }
        }

        // Update is called once per frame
        private void Update()
        {
            if (Contract == null) return;

            TrainName.text = Contract.ContractNumber.ToString();

            // SequenceEqual compares the lists element by element in order, so a reorder also
            // triggers a rebuild.
            if (trainAutomations != null && !trainAutomations.SequenceEqual(Contract.Automation))
            {
                RecreateItems();
            }

            trainAutomations = new List<TrainAutomation>(Contract.Automation);
        }

        [UsedImplicitly]
        public void NewEntryClicked()
        {
            var newAutomation = AutomationController.NewTrainAutomation(Contract, TrainAutomation.AutomationType.StationStop);

            // The row is created right away so that station selection can start on it within the
            // same click.
            var trainAutomationItem = NewAutomation(newAutomation);
            trainAutomationItem.StartStationSelection();
        }

        public void RemoveItem(TrainAutomation trainAutomation)
        {
            Contract.Automation.Remove(trainAutomation);
            AutomationController.CurrentlyEditedAutomation = null;

            // the items are recreated in the next Update: select the first remaining automation itself
            if (trainAutomation.Selected && Contract.Automation.Any())
                Contract.Automation.First().Selected = true;
        }

        private AutomationPanelItem NewAutomation(TrainAutomation trainAutomation)
        {
            var instance = Instantiate(AutomationPanelItem);
            instance.transform.SetParent(ItemsHolder.transform, false);

            instance.TrainAutomation = trainAutomation;

            return instance;
        }

        /// <summary>
        /// Reuses the existing rows in order and then destroys or adds rows for the difference:
        /// with 3 rows and 2 automations, the first two rows are reused (reassigned only if their
        /// automation differs) and the third is destroyed; with 1 row and 2 automations, one new
        /// row is instantiated.
        /// </summary>
        private void RecreateItems()
        {
            var enumerator = Contract.Automation.GetEnumerator();
            foreach (Transform child in ItemsHolder.transform)
            {
                if (!enumerator.MoveNext())
                {
                    Destroy(child.gameObject);
                    continue;
                }

                var item = child.GetComponent<AutomationPanelItem>();
                if (enumerator.Current != null && !enumerator.Current.Equals(item.TrainAutomation))
                    item.TrainAutomation = enumerator.Current;
            }

            while (enumerator.MoveNext())
            {
                NewAutomation(enumerator.Current);
            }

            enumerator.Dispose();
        }

        /// <summary>
        /// Clears Selected on every row's automation; AutomationPanelItem.SelectThis calls this
        /// before selecting its own automation.
        /// </summary>
        public void DeselectAll()
        {
            foreach (Transform child in ItemsHolder.transform)
            {
                child.GetComponentInChildren<AutomationPanelItem>().TrainAutomation.Selected = false;
            }
        }
    }
}
