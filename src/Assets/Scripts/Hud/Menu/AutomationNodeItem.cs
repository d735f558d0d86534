/*
 * A row in an automation's node list that shows one AutomationEntry's node name and state,
 * refreshed every frame from the entry. Hovering highlights the node on the board and leaving
 * deselects it. Remove deselects the node and hands the entry to the parent AutomationPanelItem,
 * which then rebuilds its rows.
 */
using Game.Automation;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;

namespace Game.Hud.Menu
{
    public class AutomationNodeItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [FormerlySerializedAs("NodeName")] public TextMeshProUGUI NodeName;

        [FormerlySerializedAs("NodeState")] public TextMeshProUGUI NodeState;

        public AutomationEntry AutomationEntry { get; set; }

        private void Update()
        {
            if (AutomationEntry == null || AutomationEntry.Node == null)
            {
                return;
            }

            // Replace drops every occurrence of "Node:" in the name, not only a leading one.
            SetNodeName(AutomationEntry.Node.Name.Replace("Node:", string.Empty));
            SetState(AutomationEntry.GetState());
        }

        public void SetNodeName(string nodeName)
        {
            NodeName.text = nodeName;
        }

        public void SetState(string state)
        {
            NodeState.text = state;
        }

        [UsedImplicitly]
        public void Remove()
        {
            // Deselects first so that the board highlight set on hover does not outlive the row.
            if (AutomationEntry.Node != null && AutomationEntry.Node.GetBoardNode() != null)
            {
                AutomationEntry.Node.GetBoardNode().Deselect();
            }

            GetComponentInParent<AutomationPanelItem>().RemoveEntry(AutomationEntry);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (AutomationEntry.Node == null || AutomationEntry.Node.GetBoardNode() == null)
            {
                return;
            }

            AutomationEntry.Node.GetBoardNode().HighlightForRoute();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (AutomationEntry.Node == null || AutomationEntry.Node.GetBoardNode() == null)
            {
                return;
            }

            AutomationEntry.Node.GetBoardNode().Deselect();
        }
    }
}
