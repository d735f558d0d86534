/*
 * One row of the contracts list, showing a contract's number, payment and train type plus a chain
 * of non-clickable destination badges. The chain runs from the origin, through an optional
 * mandatory stop, to the destination. The owning ContractsPanel must call Init before SetContract,
 * because the row relays its reject and detail clicks to that panel and builds its badges from the
 * prefab passed there.
 */
using System.Collections.Generic;
using Game.Contract;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Game.Hud.Menu
{
	public class ContractsPanelItem : MonoBehaviour
	{
		public TextMeshProUGUI Title;
		public TextMeshProUGUI Price;
		public TextMeshProUGUI Type;
		public GameObject Destinations;
		public Button RejectButton;

		private ContractsPanel contractsPanel;
		private Destination destinationPrefab;
		private Contract.Contract contract;
		private readonly List<Destination> destinationList = new List<Destination>();

		public void Init(ContractsPanel contractsPanel, Destination destinationPrefab)
		{
			this.contractsPanel = contractsPanel;
			this.destinationPrefab = destinationPrefab;
		}

		public void SetContract(Contract.Contract contract)
		{
			this.contract = contract;
			if (Title != null)
			{
				Title.SetText(string.Format("#{0}", contract.ContractNumber));
				Price.SetText(string.Format("{0:n0} per train", contract.PaymentPerTrain));
				Type.SetText(TrainTypeConfig.Name(contract.TrainType));
			}

			// Badges are built only on the first SetContract, and later calls leave them as they
			// are. A contract with a mandatory stop gets three badges, otherwise two.
			if (destinationList.Count == 0)
			{
				var destinationInstance = Object.Instantiate(destinationPrefab, Destinations.transform, false);
				destinationInstance.DisableClick();
				destinationInstance.SetDestination(contract.Origin);
				destinationList.Add(destinationInstance);

				if (contract.MandatoryStop != null)
				{
					destinationInstance = Object.Instantiate(destinationPrefab, Destinations.transform, false);
					destinationInstance.DisableClick();
					destinationInstance.SetDestination(contract.MandatoryStop);
					destinationList.Add(destinationInstance);
				}

				destinationInstance = Object.Instantiate(destinationPrefab, Destinations.transform, false);
				destinationInstance.DisableClick();
				destinationInstance.SetDestination(contract.Destination);
				destinationList.Add(destinationInstance);
				// The last badge hides its separator so the chain ends without a trailing divider.
				destinationInstance.Separator.gameObject.SetActive(false);
			}

			// Disabling the Button component keeps rejection unavailable for contracts that are
			// not rejectable.
			RejectButton.enabled = contract.IsRejectable;
		}

		public void Clear()
		{
			foreach (var destinationInstance in destinationList)
			{
				Destroy(destinationInstance);
			}

			Destroy(gameObject);
		}

		[UsedImplicitly]
		public void Reject()
		{
			contractsPanel.RejectClicked(contract);
		}

		[UsedImplicitly]
		public void ShowDetail()
		{
			contractsPanel.ContractClicked(contract);
		}
	}
}
