/*
 * A level definition sets its rules through read-only properties and builds its train timetable
 * from a map of stations keyed by name. It also starts the level and hands out or restores its own
 * state. SavedLevelDefinition takes that state once, when it is constructed, and passes it back to
 * a definition in Load. Levels with nothing to keep return EmptyLevelDefinitionState.
 */
using System;
using System.Collections.Generic;
using Game.Railroad;
using Game.Schedule;

namespace Game.Level {
    public interface LevelDefinition {
        string Name { get; }
        bool IsEndless { get; }
        bool IsBuildingEnabled { get; }
        ScoringModel ScoringModel { get; }
        int InitialScore { get; }
        bool ContractsEnabled { get; }
        bool ConfirmEachContract { get; }

        List<ScheduledTrain> CreateTimetable(Dictionary<string, Station> stations);
        void Start();
        LevelDefinitionState Save();
        void Load(LevelDefinitionState state);
    }

    /// <summary> What a level saves of its own progress, so that Load carries on from there. </summary>
    [Serializable]
    public abstract class LevelDefinitionState { }

    [Serializable]
    public class SavedLevelDefinition {
        private readonly LevelDefinitionState state;
        
        /// <summary>
        /// The state is captured only here, so later changes to the level are not reflected in this
        /// saved object.
        /// </summary>
        public SavedLevelDefinition(LevelDefinition definition) {
            state = definition.Save();
        }

        public void Load(LevelDefinition definition) {
            definition.Load(state);
        }
    }
    
    [Serializable]
    public class EmptyLevelDefinitionState : LevelDefinitionState { }

}
