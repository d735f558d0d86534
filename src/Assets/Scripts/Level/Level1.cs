/*
 * A fixed timetable level that is not endless, with building and contracts switched off. Its score
 * starts at 30 and uses the decreasing-score model. CreateTimetable prepares TrainLibray with the
 * station map, then builds each train from a train number and a start time, pairing some arriving
 * trains with a later departure through SetConversion. Start activates the board and explains the
 * scoring in a dialog. Save and Load both throw, so this level cannot be stored or restored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using Game.Schedule;

namespace Game.Level {
    public class Level1 : LevelDefinition {
        private readonly GameController gameController;

        public Level1(GameController gameController) {
            this.gameController = gameController;
        }

        public string Name => "level1";

        public bool IsEndless => false;
        public bool IsBuildingEnabled => false;

        public ScoringModel ScoringModel => ScoringModel.DECREASING_SCORE;
        public int InitialScore => 30;
        public bool ContractsEnabled => false;
        public bool ConfirmEachContract => false;

        public List<ScheduledTrain> CreateTimetable(Dictionary<string, Station> stations) {
            // Called before any route helper below, so that those helpers work against this
            // level's station map.
            TrainLibray.Setup(stations);
            List<ScheduledTrain> trains = new List<ScheduledTrain>();

            // TimeSpan(8, 1, 00) is 08:01:00 (hours, minutes, seconds); every train here starts
            // between 08:01 and 08:24.
            ScheduledTrain osDejviceToUPMZ = TrainLibray.WestToCentral("Os1811", new TimeSpan(8, 1, 00));
            ScheduledTrain osUPMZToDebron = TrainLibray.CentralToEast("Os2621", new TimeSpan(8, 19, 00));
            // Links the inbound Os1811, starting at 08:01, to Os2621, which leaves central at
            // 08:19, 18 minutes later; the reverse pair below follows the same pattern with 08:02
            // and 08:20.
            osDejviceToUPMZ.SetConversion(osUPMZToDebron);
            trains.Add(osDejviceToUPMZ);
            trains.Add(osUPMZToDebron);

            ScheduledTrain osDebronToUPMZ = TrainLibray.EastToCentral("Os2512", new TimeSpan(8, 2, 00));
            ScheduledTrain osUPMZToDejvice = TrainLibray.CentralToWest("Os1771", new TimeSpan(8, 20, 00));
            osDebronToUPMZ.SetConversion(osUPMZToDejvice);
            trains.Add(osDebronToUPMZ);
            trains.Add(osUPMZToDejvice);

            // The two intercity trains run straight between west and east and are not linked to
            // any other train.
            ScheduledTrain icDejviceDebron = TrainLibray.WestToEast("IC178", new TimeSpan(8, 5, 00));
            trains.Add(icDejviceDebron);
            ScheduledTrain icDebronDejvice = TrainLibray.EastToWest("IC175", new TimeSpan(8, 10, 00));
            trains.Add(icDebronDejvice);

            ScheduledTrain osIronFallsToMinestown = TrainLibray.IronFallsToMinestown("Os5211", new TimeSpan(8, 2, 00));
            // Only the final visit of each of these two trains is changed: its To time is set to
            // 08:30 and it is marked as a terminus. LINQ Last() throws if a train has no visits.
            osIronFallsToMinestown.Visits.Last().To = new TimeSpan(8, 30, 00);
            osIronFallsToMinestown.Visits.Last().Terminus = true;
            ScheduledTrain osMinestownToIronFalls = TrainLibray.MinestownToIronFalls("Os5109", new TimeSpan(8, 3, 00));
            osMinestownToIronFalls.Visits.Last().To = new TimeSpan(8, 30, 00);
            osMinestownToIronFalls.Visits.Last().Terminus = true;
            trains.Add(osMinestownToIronFalls);
            trains.Add(osIronFallsToMinestown);

            ScheduledTrain ecCoachYardToIronFalls = TrainLibray.CoachYardToIronFalls("Ex115", new TimeSpan(8, 21, 00));
            trains.Add(ecCoachYardToIronFalls);
            ScheduledTrain ecEastToCoachYard = TrainLibray.EastToCoachYard("Ex81", new TimeSpan(8, 5, 00));
            trains.Add(ecEastToCoachYard);

            ScheduledTrain ecWestIronFalls = TrainLibray.WestToIronFalls("Ex21", new TimeSpan(8, 15, 00));
            trains.Add(ecWestIronFalls);

            // Two trains on the same industrial route to Iron Falls, built from the same helper
            // and starting 12 minutes apart, at 08:12 and 08:24.
            ScheduledTrain fIndustrialToIronFalls =
                TrainLibray.IndustrialToIronFalls("Co2281", new TimeSpan(8, 12, 00));
            trains.Add(fIndustrialToIronFalls);
            ScheduledTrain f2IndustrialToIronFalls =
                TrainLibray.IndustrialToIronFalls("Co2282", new TimeSpan(8, 24, 00));
            trains.Add(f2IndustrialToIronFalls);
            return trains;
        }

        public void Start() {
            gameController.GameBoard.ActivateAll();
            // The dialog text describes the DECREASING_SCORE rules, and the 30 points it mentions
            // matches InitialScore.
            gameController.ModalDialog.ShowModalDialog("Scoring", "In the level, trains run along simple timetable, you route them and your score decreases:" +
                                                        "\n\n- 1 point for every minute the train is delayed on arrival" +
                                                        "\n- 1 point for bad platform on the departure of the train" +
                                                        "\n- 1 for real time minute you play the level" +
                                                        "\n- 30 points for missing the station completely\n\n" +
                                                        "The level starst with 30 points and when your score reaches zero, it's game over. As you can see, playing as fast as possible with minimum mistakes is the key to the best score!");
        }

        public LevelDefinitionState Save() {
            // Because this throws, building a SavedLevelDefinition from this level throws as well.
            throw new NotSupportedException("Saving is not supported for this level");
        }

        public void Load(LevelDefinitionState state) {
            throw new NotSupportedException("Loading is not supported for this level");
        }
    }
}
