/*
 * Supplies a minimal level definition for board files whose name ends in Test. The whole board is
 * active, building is enabled, and nothing is scored or scheduled. Starting it completes the
 * AutomaticRouting and Shunting research.
 */
using System;
using System.Collections.Generic;
using Game.Railroad;
using Game.Schedule;

namespace Game.Level
{
    public class UnitTestLevel : LevelDefinition
    {
        private readonly GameController gameController;

        public UnitTestLevel(GameController gameController, string levelName)
        {
            this.gameController = gameController;
            // The name is the resource name given to LevelController, so RestartLevel reloads the
            // same file.
            this.Name = levelName;
        }

        public string Name { get; }

        public bool IsEndless => true;

        public bool IsBuildingEnabled => true;

        public ScoringModel ScoringModel => ScoringModel.NONE;

        public bool ContractsEnabled => false;
	    
        public bool ConfirmEachContract => false;

        /// <summary>
        /// Throws if read; LevelController reads it only for scored models, and this level is NONE.
        /// </summary>
        public int InitialScore => throw new NotImplementedException("LevelInstance not scored");

        public List<ScheduledTrain> CreateTimetable(Dictionary<string, Station> stations)
        {
            return new List<ScheduledTrain>();
        }

        public void Start()
        {
            gameController.GameBoard.ActivateAll();
            gameController.ResearchController.CompleteResearch(ResearchController.Research.AutomaticRouting);
            gameController.ResearchController.CompleteResearch(ResearchController.Research.Shunting);
        }

        public LevelDefinitionState Save()
        {
            return new EmptyLevelDefinitionState();
        }

        public void Load(LevelDefinitionState state)
        {
        }

    }
}
