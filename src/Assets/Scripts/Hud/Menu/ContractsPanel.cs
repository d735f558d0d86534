/*
 * Keeps a list of contract rows in step with the contract controller, once per frame. Update asks
 * ContractsToDisplay for the contracts picked by the type slider. It refreshes or creates one
 * ContractsPanelItem per contract number and destroys rows whose contract no longer shows. Rows
 * call back into RejectClicked and ContractClicked, which forward to the controller and the detail
 * panel, and the auto-accept toggle is mirrored to and from the controller's flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contract;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Game.Hud.Menu
{
	public class ContractsPanel : MonoBehaviour
	{
		public ContractController ContractController;
		public ContractsPanelItem ContractsPanelItem;
		public DetailPanel DetailPanel;
		public TextMeshProUGUI ZeroText;
		public Destination DestinationPrefab;
		public GameObject Content;
		public Toggle AutoAcceptContracts;
		public Slider ContractTypeSlider;

		/// <summary>
		/// Rows keyed by contract number, so each contract has at most one row however often it is
		/// listed.
		/// </summary>
		private readonly Dictionary<int, ContractsPanelItem> showedContracts = new Dictionary<int, ContractsPanelItem>();
		private readonly List<int> nonUpdatedContracts = new List<int>();

		private void Update()
		{
			// Starts as every shown key; each contract still displayed is struck off below, and
			// whatever remains is removed at the end of Update.
			nonUpdatedContracts.Clear();
			nonUpdatedContracts.AddRange(showedContracts.Keys);

			ContractsToDisplay().ForEach(contract =>
			{
				if (showedContracts.ContainsKey(contract.ContractNumber))
				{
					showedContracts[contract.ContractNumber].SetContract(contract);
				}
				else
				{
					var newPanel = Object.Instantiate(ContractsPanelItem);
					newPanel.transform.SetParent(Content.transform, false);
					newPanel.Init(this, DestinationPrefab);
					showedContracts.Add(contract.ContractNumber, newPanel);
				}

				nonUpdatedContracts.Remove(contract.ContractNumber);
			});

			// Copies the controller's flag onto the toggle only when they differ, so the toggle
			// follows changes made elsewhere.
			if (AutoAcceptContracts.isOn != ContractController.AutoAccept)
			{
				AutoAcceptContracts.isOn = ContractController.AutoAccept;
			}

			ZeroText.gameObject.SetActive(!ContractsToDisplay().Any());
			ZeroText.text = AutoAcceptContracts.isOn
				? "Auto accepting all new contracts."
				: "No contracts available right now. Come back in a while.";

			nonUpdatedContracts.ForEach(i =>
			{
				showedContracts[i].Clear();
				showedContracts.Remove(i);
			});
		}

		private IEnumerable<Contract.Contract> ContractsToDisplay()
		{
			// A slider value within 0.01 of zero lists new offers; any other value lists contracts
			// in the accepted, active or trial statuses.
			if (Math.Abs(ContractTypeSlider.value) < 0.01)
			{
				return ContractController.Contracts.Where(contract => contract.Status == ContractStatus.NEW);
			}
			else
			{
				return ContractController.Contracts.Where(contract => statusesDisplayedAsActive.Contains(contract.Status));
			}
		}

		[UsedImplicitly]
		public void AutoAcceptContractsChanged()
		{
			ContractController.AutoAccept = AutoAcceptContracts.isOn;
		}

		private static readonly HashSet<ContractStatus> statusesDisplayedAsActive = new HashSet<ContractStatus>
		{
			ContractStatus.ACCEPTED, ContractStatus.ACTIVE, ContractStatus.TRIAL
		};

		public void RejectClicked(Contract.Contract contract)
		{
			ContractController.Reject(contract);
		}

		public void ContractClicked(Contract.Contract contract)
		{
			DetailPanel.ShowContract(contract);
		}

		public void DisableAutoAccept()
		{
			AutoAcceptContracts.isOn = false;
			AutoAcceptContracts.gameObject.SetActive(false);
		}
	}
}
