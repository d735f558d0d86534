using System;
using Game.Railroad;
using Game.Schedule;

namespace Game.Level {
    [Serializable]
    public class SavedLevelDefinition {
        private readonly LevelDefinitionState state;
        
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
