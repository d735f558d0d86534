/*
 * HUD panel that shows the contract set in its public Contract field. Each Update slides the panel
 * out when there is no contract or it was rejected; otherwise it refreshes the reject button, the
 * track-choice buttons for new contracts, the status line and the dispatch count. Header text and
 * destination rows are rebuilt only when Contract differs from the one seen on the previous frame.
 * The reject and track buttons call back into ContractController, and Reset removes the prototype
 * highlight and hides the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contract;
using Game.Railroad;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud
{
    [RequireComponent(typeof(CanvasGroup))]
    public class ContractDetails : MonoBehaviour
    {
        public GameObject DestinationLinePrefab;
        public ContractController ContractController;
        public TextMeshProUGUI ContractName;
        public TextMeshProUGUI TrainTypeText;
        public TextMeshProUGUI CountText;
        public TextMeshProUGUI PaymentText;
        public TextMeshProUGUI PenalizationsText;
        public TextMeshProUGUI StatusText;
        public GameObject Destinations;
        public GameObject RunTrainPanel;
        public Button Reject;
        public Button Track1;
        public Button Track2;
        public Button Track3;
        public Button Track4;
        public Button Track5;
        public Button Track6;
        public Button Track7;
        public Button Track8;

        /// <summary>
        /// The contract shown on the previous Update, compared with Equals to decide when to
        /// rebuild; Reset sets it to null so the next contract always triggers a rebuild.
        /// </summary>
        private Contract.Contract lastContract;
        /// <summary>
        /// Destination rows currently instantiated under Destinations; they are destroyed and
        /// refilled on each rebuild.
        /// </summary>
        private readonly List<Destination> destinationList = new List<Destination>();
        /// <summary>
        /// Holds Track1 to Track8 in order, so list index i stands for track number i + 1 in Update
        /// and ChooseTrack.
        /// </summary>
        private List<Button> trackButtons;

        /// <summary>
        /// NonSerialized keeps Unity from serializing this field; it is assigned from code.
        /// </summary>
        [NonSerialized]
        public Contract.Contract Contract;

        // Use this for initialization
        void Awake()
        {
            trackButtons = new List<Button>
            {
                Track1, Track2, Track3, Track4, Track5, Track6, Track7, Track8
            };
        }

        // Update is called once per frame
        public void Update()
        {
            // Plays the move-out animation on every frame with nothing to show, and returns early
            // so nothing below touches a null contract.
            if (Contract == null || Contract.Status == ContractStatus.REJECTED)
            {
                GetComponent<Animator>().Play("PanelMovesOut");
                return;
            }

            Reject.interactable = Contract.IsRejectable;

            // Track choice is offered only while the contract is NEW.
            bool trackVisible = Contract.Status == ContractStatus.NEW;
            RunTrainPanel.SetActive(trackVisible);
            if (trackVisible)
            {
                List<Track> tracksForExitTypeContract = null;
                // For REUSE_EXIT contracts, the allowed tracks come from
                // ContractController.TracksForConversion at the origin station, computed once
                // before the loop.
                if (Contract.ReuseMode == ReuseMode.REUSE_EXIT)
                {
                    tracksForExitTypeContract = ContractController.TracksForConversion(Contract.Origin.Station);
                }
                // Walks track numbers 1 to 8 and shows a button only if the origin station has
                // that number; for example, a station with tracks 1 and 2 shows two buttons and
                // hides six. A shown button is enabled for REUSE_EXIT when its track is a
                // conversion track, otherwise when the track is active and free.
                for (int i = 0; i < 8; i++)
                {
                    var trackNumber = i + 1;
                    if (Contract.Origin.Station.Tracks.ContainsKey(trackNumber))
                    {
                        var track = Contract.Origin.Station.Tracks[trackNumber];
                        if (Contract.ReuseMode == ReuseMode.REUSE_EXIT)
                        {
                            trackButtons[i].interactable = tracksForExitTypeContract.Contains(track);
                        }
                        else
                        {
                            trackButtons[i].interactable =
                                track.Active && track.AllocationState == Node.State.Free;
                        }

                        SetButtonVisibility(trackButtons[i], true);
                    }
                    else
                    {
                        SetButtonVisibility(trackButtons[i], false);
                    }
                }
            }

            switch (Contract.Status)
            {
                case ContractStatus.ACCEPTED:
                    StatusText.text = "Accepted";
                    break;
                case ContractStatus.TRIAL:
                    StatusText.text = "Trial";
                    break;
                case ContractStatus.ACTIVE:
                    StatusText.text = "Active";
                    break;
                case ContractStatus.EXPIRED:
                    StatusText.text = "Expired";
                    break;
                case ContractStatus.REJECTED:
                    StatusText.text = "Rejected";
                    break;
                case ContractStatus.NEW:
                    // The offer deadline is formatted as hours and minutes from OfferedUntil's
                    // ticks; the backslash escapes the colon in the custom format.
                    StatusText.text = string.Format("Expires at {0:HH\\:mm}",
                        new DateTime(Contract.OfferedUntil.Ticks));
                    break;
                case ContractStatus.FULFILLED:
                    StatusText.text = "Fulfilled";
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Rebuilds only when the contract object changes, not on every frame.
            if (!Contract.Equals(lastContract))
            {
                ContractName.text = "Contract #" + Contract.ContractNumber;
                TrainTypeText.text =
                    string.Format("<size=130%>{0}<size=100%> train (max speed <size=130%>{1:0}</size> kmph) ({2:0})",
                        TrainTypeConfig.Name(Contract.TrainType), Contract.MaxSpeed, Contract.RoutingResult.Distance);
                PaymentText.text = string.Format("Payment: up to <size=130%>{0:n0}</size> per train", Contract.PaymentPerTrain);
                PenalizationsText.text = string.Empty;

                // Old rows are destroyed before the new ones are created.
                destinationList.ForEach(d =>
                {
                    Destroy(d.gameObject);
                    Destroy(d);
                });

                destinationList.Clear();
                // For ACCEPTED or ACTIVE contracts, the prototype's origin is preferred when
                // present; in every other case the contract's own origin is shown.
                Destination origDestination = Instantiate(DestinationLinePrefab, Destinations.transform, false)
                    .GetComponent<Destination>();
                if (Contract.Status == ContractStatus.ACCEPTED || Contract.Status == ContractStatus.ACTIVE)
                {
                    if (Contract.OriginFromPrototype != null)
                    {
                        origDestination.SetDestination(Contract.OriginFromPrototype);
                    }
                    else
                    {
                        origDestination.SetDestination(Contract.Origin);
                    }
                }
                else
                {
                    origDestination.SetDestination(Contract.Origin);
                }
                
                destinationList.Add(origDestination);

                // An optional mandatory stop adds a middle row, giving two or three rows in total.
                if (Contract.MandatoryStop != null)
                {
                    Destination stopDestination = Instantiate(DestinationLinePrefab , Destinations.transform, false).GetComponent<Destination>();
                    stopDestination.SetDestination(Contract.MandatoryStop);
                    destinationList.Add(stopDestination);
                }

                // Uses the same rule as the origin row: the prototype's destination is preferred
                // only for ACCEPTED or ACTIVE contracts.
                Destination destDestination =
                    Instantiate(DestinationLinePrefab, Destinations.transform, false).GetComponent<Destination>();
                if (Contract.Status == ContractStatus.ACCEPTED || Contract.Status == ContractStatus.ACTIVE)
                {
                    if (Contract.DestinationFromPrototype != null)
                    {
                        destDestination.SetDestination(Contract.DestinationFromPrototype);
                    }
                    else
                    {
                        destDestination.SetDestination(Contract.Destination);
                    }
                }
                else
                {
                    destDestination.SetDestination(Contract.Destination);
                }

                destinationList.Add(destDestination);
                // The prototype's board train stays highlighted while shown; Reset turns the
                // highlight off.
                if (Contract.Prototype != null && Contract.Prototype.BoardTrain != null)
                {
                    Contract.Prototype.BoardTrain.IsHighlighted = true;
                }
            }

            // The count line is refreshed on every frame, not only on rebuild.
            if (Contract.Status == ContractStatus.ACTIVE)
            {
                CountText.text = string.Format("Dispatched: <size=130%>{0}/{1}</size>", Contract.DispatchedCount, Contract.MandatoryCount);
            }
            else
            {
                CountText.text = String.Format(
                    "To dispatch: <size=130%>{0}</size> mandatory trains", Contract.MandatoryCount);
            }

            // SetDestination turns on every row's separator, so the last row's separator is hidden
            // here to keep it from trailing the list.
            if (destinationList.Any())
            {
                destinationList.Last().Separator.gameObject.SetActive(false);
            }

            lastContract = Contract;
        }

        [UsedImplicitly]
        public void RejectContract()
        {
            ContractController.Reject(Contract);
        }

        [UsedImplicitly]
        public void ChooseTrack(Button button)
        {
            // Maps the clicked button to its track number; for example, Track3 sits at index 2 and
            // runs the trial on track 3, while a button not in the list gives 0.
            var i = trackButtons.IndexOf(button) + 1;
            ContractController.RunTrial(Contract, i);
        }

        /// <summary>
        /// Calls SetActive only when the requested state differs from the current one.
        /// </summary>
        private void SetButtonVisibility(Button button, bool visible)
        {
            if (button.gameObject.activeSelf == visible)
            {
                return;
            }

            button.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Removes the prototype highlight and forgets both the current and last contract so the
        /// next one rebuilds. It then moves the panel back to x = 0, keeping y and z, and
        /// deactivates it.
        /// </summary>
        public void Reset()
        {
            if (Contract != null && Contract.Prototype != null && Contract.Prototype.BoardTrain != null)
            {
                Contract.Prototype.BoardTrain.IsHighlighted = false;
            }

            Contract = null;
            lastContract = null;
            RectTransform rt = GetComponent<RectTransform>();

            rt.localPosition = new Vector3(0, rt.localPosition.y, rt.localPosition.z);
            gameObject.SetActive(false);
        }
    }
}
