/*
 * A sandbox level that never ends and allows building. It uses economy scoring starting at zero,
 * with contracts enabled and no confirmation for each one. Start activates the whole game board,
 * and the state it saves holds nothing, so Load has nothing to restore.
 */
using System.Collections.Generic;
using Game.Railroad;
using Game.Schedule;
using UnityEngine;

namespace Game.Level {
    public class DebugLevel : LevelDefinition {
        private readonly GameController gameController;

        public DebugLevel(GameController gameController) {
            this.gameController = gameController;
        }

        public string Name => "debug";

        public bool IsEndless => true;
        public bool IsBuildingEnabled => true;

        public ScoringModel ScoringModel => ScoringModel.ECONOMY;
        public int InitialScore => 0;
        public bool ContractsEnabled => true;
        public bool ConfirmEachContract => false;
        
        /// <summary>
        /// Returns an empty list and ignores the stations, so this level schedules no timetabled
        /// trains.
        /// </summary>
        public List<ScheduledTrain> CreateTimetable(Dictionary<string, Station> stations) {
            return new List<ScheduledTrain>();
        }

        public void Start() {
            gameController.GameBoard.ActivateAll();
        }

        public LevelDefinitionState Save() {
            return new EmptyLevelDefinitionState();
        }

        public void Load(LevelDefinitionState state) { }
    }
}
