/*
 * Drives the main HUD buttons, tracking one active game mode and one open side panel at a time.
 * Most handlers first call DeactivateAll, which hides the secondary button bar and every panel and
 * resets the button colours. They then call ChangeMode, which switches off the previous mode in
 * the GameController before recording the new one. Clicking the button of whatever is already open
 * therefore closes it.
 */
using System;
using System.Collections;
using System.Linq;
using Game.Board;
using Game.Contract;
using Game.Level;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud.Menu
{
	public class GameButtons : MonoBehaviour
	{
		public GameController GameController;
		public LevelController LevelController;
		public Colors Colors;
		public Button BuyButton;
		public Button BuildButton;
		public Button ResearchButton;
		public Button ContractsButton;
		public Button TrainsButton;

		public ResearchController ResearchController;

		public CanvasGroup BuyButtonsPanel;
		public CanvasGroup BuildButtonsPanel;
		public BuildButtons BuildButtons;
		public BuyButtons BuyButtons;

		public GameObject SecondaryButtonsPanel;

		public ResearchPanel ResearchPanel;
		public ContractsPanel ContractsPanel;
		public TrainsPanel TrainsPanel;
		public DebugPanel DebugPanel;
		public AutomationPanel AutomationPanel;

		/// <summary>
		/// activeMode and activePanel are independent: build and buy change only the mode, the
		/// research, contracts, trains and debug panels change only the panel, and automation sets
		/// both.
		/// </summary>
		private GameMode activeMode;
		private GamePanel activePanel;

		[UsedImplicitly]
		public void BuildClicked()
		{
			DeactivateAll();

			if (activeMode == GameMode.Build)
			{
				ChangeMode(GameMode.Default);
			}
			else
			{
				ActivateSecondaryMenu(BuildButtonsPanel);
				// ChangeMode runs before BuildModeOn so the previous mode is switched off first;
				// it also re-highlights the Build button after DeactivateAll reset it to white.
				ChangeMode(GameMode.Build);

				GameController.BuildModeOn();
				BuildButtons.BuildTrack();
			}
		}

		[UsedImplicitly]
		public void BuyClicked()
		{
			DeactivateAll();

			if (activeMode == GameMode.Buy)
			{
				ChangeMode(GameMode.Default);
			}
			else
			{
				ActivateSecondaryMenu(BuyButtonsPanel);
				ChangeMode(GameMode.Buy);

				GameController.BuyModeOn();
				BuyButtons.BuyPlatform();
			}
		}

		private void Awake()
		{
			if (SecondaryButtonsPanel != null)
			{
				DeactivateAll();
			}

			// Listens for completed research to decide when the Trains button becomes usable.
			EventManager.StartListening("ResearchComplete", ResearchCompleted);
		}

		private void Update()
		{
			if (LevelController.CurrentLevel == null)
			{
				return;
			}

			// Build and buy are blocked while the current level disallows building; with no level
			// loaded the buttons are left as they are.
			var enabled = LevelController.CurrentLevel.IsBuildingEnabled;
			BuildButton.interactable = enabled;
			BuyButton.interactable = enabled;
		}

		[UsedImplicitly]
		public void ResearchClicked()
		{
			// Read before DeactivateAll, which resets activePanel to None. With research open, a
			// click closes it and paints the button white; with it closed, a click opens it
			// highlighted.
			var researchWasOpen = activePanel == GamePanel.Research;
			DeactivateAll();
			ChangeMode(GameMode.Default);

			ResearchButton.image.color = (researchWasOpen ? Color.white : Colors.HighlightedColor);
			ResearchPanel.gameObject.SetActive(!researchWasOpen);
			activePanel = (researchWasOpen ? GamePanel.None : GamePanel.Research);
		}

		public void ShowContracts()
		{
			// Unlike ContractsClicked, this only opens the panel, so a repeat call leaves it open.
			if (activePanel == GamePanel.Contracts)
			{
				return;
			}

			ToggleContracts();
		}

		private void ToggleContracts()
		{
			var contractsWasOpen = activePanel == GamePanel.Contracts;
			DeactivateAll();
			ChangeMode(GameMode.Default);

			ContractsButton.image.color = (contractsWasOpen ? Color.white : Colors.HighlightedColor);
			ContractsPanel.gameObject.SetActive(!contractsWasOpen);
			activePanel = (contractsWasOpen ? GamePanel.None : GamePanel.Contracts);
		}

		[UsedImplicitly]
		public void ContractsClicked()
		{
			ToggleContracts();
		}

		[UsedImplicitly]
		public void TrainsClicked()
		{
			var trainsWasOpen = activePanel == GamePanel.Trains;
			DeactivateAll();
			ChangeMode(GameMode.Default);

			TrainsButton.image.color = (trainsWasOpen ? Color.white : Colors.HighlightedColor);
			TrainsPanel.gameObject.SetActive(!trainsWasOpen);
			activePanel = (trainsWasOpen ? GamePanel.None : GamePanel.Trains);
		}

		public void ShowDebugPanel()
		{
			var wasOpen = activePanel == GamePanel.Debug;
			DeactivateAll();
			ChangeMode(GameMode.Default);

			DebugPanel.gameObject.SetActive(!wasOpen);
			activePanel = (wasOpen ? GamePanel.None : GamePanel.Debug);
		}

		[UsedImplicitly]
		public void ToggleAutomation()
		{
			StartCoroutine(ToggleAutomationLate());
		}
		
		private IEnumerator ToggleAutomationLate() {
			// Waits until the frame has finished rendering, then toggles automation without a
			// contract.
			yield return new WaitForEndOfFrame();
			ToggleAutomation(null);
			yield return null;
		}

		public void ToggleAutomation(Contract.Contract contract)
		{
			var wasOpen = activePanel == GamePanel.Automation;
			DeactivateAll();

			// A second toggle while in automation mode ends the mode and leaves the panel closed.
			if (activeMode == GameMode.Automation)
			{
				ChangeMode(GameMode.Default);
				return;
			}

			ChangeMode(GameMode.Automation);

			// With a contract, its first automation entry, or null if it has none, is handed to
			// the controller.
			if (contract != null)
			{
				var trainAutomation = contract.Automation.FirstOrDefault();
				GameController.AutomationModeOn(trainAutomation);
			}

			AutomationPanel.gameObject.SetActive(!wasOpen);
			AutomationPanel.Contract = contract;
			activePanel = (wasOpen ? GamePanel.None : GamePanel.Automation);
		}

		public void ShowAutomation(Contract.Contract contract)
		{
			ToggleAutomation(contract);
			AutomationPanel.Contract = contract;
		}

		/// <summary>
		/// Returns whether any panel was open before the call. It then hides all five panels and
		/// turns automation off in the controller when that was the open panel.
		/// </summary>
		public bool CloseAllPanels()
		{
			var isOpen = (activePanel != GamePanel.None);
			ResearchPanel.gameObject.SetActive(false);
			ContractsPanel.gameObject.SetActive(false);
			TrainsPanel.gameObject.SetActive(false);
			DebugPanel.gameObject.SetActive(false);
			AutomationPanel.gameObject.SetActive(false);

			if (activePanel == GamePanel.Automation)
			{
				GameController.AutomationModeOff();
			}

			activePanel = GamePanel.None;
			BuildButton.image.color = Color.white;
			BuyButton.image.color = Color.white;
			ResearchButton.image.color = Color.white;
			ContractsButton.image.color = Color.white;
			TrainsButton.image.color = Color.white;

			return isOpen;
		}

		[UsedImplicitly]
		public void CloseAll()
		{
			StartCoroutine(CloseAllPanelsLate());
		}

		private IEnumerator CloseAllPanelsLate()
		{
			yield return new WaitForEndOfFrame();
			CloseAllPanels();
			yield return null;
		}

		private void DeactivateAll()
		{
			DeactivateSecondaryMenu(BuildButtonsPanel);
			DeactivateSecondaryMenu(BuyButtonsPanel);
			CloseAllPanels();
		}

		private void ChangeMode(GameMode newMode)
		{
			// Does nothing when the mode is unchanged, so the previous mode's Off call runs only
			// on a real switch.
			if (activeMode == newMode)
			{
				return;
			}

			switch (activeMode)
			{
				case GameMode.Build:
					GameController.BuildModeOff();
					break;
				case GameMode.Buy:
					GameController.BuyModeOff();
					break;
				case GameMode.Automation:
					GameController.AutomationModeOff();
					break;
				case GameMode.Default:
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			switch (newMode)
			{
				case GameMode.Build:
					BuildButton.image.color = Colors.HighlightedColor;
					break;
				case GameMode.Buy:
					BuyButton.image.color = Colors.HighlightedColor;
					break;
			}

			activeMode = newMode;
		}

		private void ActivateSecondaryMenu(CanvasGroup canvasGroup)
		{
			canvasGroup.gameObject.SetActive(true);
			SecondaryButtonsPanel.SetActive(true);
		}

		private void DeactivateSecondaryMenu(CanvasGroup canvasGroup)
		{
			canvasGroup.gameObject.SetActive(false);
			SecondaryButtonsPanel.SetActive(false);
		}

		private enum GameMode
		{
			Default,
			Build,
			Buy,
			Automation
		}

		private enum GamePanel
		{
			None,
			Research,
			Contracts,
			Trains,
			Automation,
			Debug
		}

		private void ResearchCompleted(object[] args)
		{
			// The Trains button stays disabled until the NotificationTrains research has been
			// completed.
			TrainsButton.interactable = ResearchController.HasResearched(ResearchController.Research.NotificationTrains);
		}
	}
}
