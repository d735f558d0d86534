/*
 * Shows a train's reporting number in a child TextMeshPro. SetTrain stores the train and updates
 * the text, and a null train leaves the previous text unchanged.
 */
using TMPro;
using UnityEngine;

namespace Game.Board
{
    public class BoardAutoBlockTrainInfo : MonoBehaviour
    {
        public Train.Train TrainObject { get; private set; }
        private TextMeshPro text;


        private void Awake()
        {
            text = GetComponentInChildren<TextMeshPro>();
        }

        public void SetTrain(Train.Train train)
        {
            TrainObject = train;
            
            Refresh();
        }
        
        private void Refresh()
        {
            if (TrainObject == null) return;
            
            text.SetText(TrainObject.Schedule.ReportingNumber);
        }
    }
}
