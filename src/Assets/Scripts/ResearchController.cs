/*
 * Keeps the game's research progress. A static list of items is grouped by research kind and by
 * category, and each item needs a number of points and may grant a value such as a station count
 * or a track speed. The player starts one available item, and each Advance call adds a point to
 * it. When it reaches its required points, a ResearchComplete event is raised and the current
 * research is cleared. Other code asks whether a research is done or what value it grants. The
 * nested saved types copy the progress and the current item out, and write them back into the
 * shared definitions on load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Board;
using Game.Hud;
using UIElements;
using UnityEngine;
using UnityEngine.UI;

namespace Game {
    public class ResearchController : MonoBehaviour {
        [Serializable]
        public class SavedResearchController {
            private readonly List<SavedResearchItem> researchProgress;
            private readonly ResearchItem currentResearch;

            public SavedResearchController(ResearchController researchController) {
                // Flattens the lookup groups into one list, copying each item's id, points and
                // requirement.
                researchProgress =
                    researchController.ResearchProgress
                        .SelectMany(item => item.AsEnumerable())
                        .Select(item => new SavedResearchItem(item))
                        .ToList();

                currentResearch = researchController.CurrentResearch;
            }

            public void Load(ResearchController researchController) {
                // Each saved item resolves to the shared static definition with the same id, so
                // loading changes ResearchDefinitions itself and ResearchProgress becomes a lookup
                // over those instances.
                researchController.ResearchProgress =
                    researchProgress
                        .Select(item => item.Load())
                        .ToLookup(item => item.Research);

                // The current item is found again by id among the loaded items, so it refers to
                // the live definition. If no current item was saved, the null id matches no item
                // and CurrentResearch stays null.
                researchController.CurrentResearch = researchController.ResearchProgress
                    .SelectMany(item => item.AsEnumerable()).FirstOrDefault(item => item.Id == currentResearch?.Id);
            }
        }

        [Serializable]
        public class SavedResearchItem {
            private readonly string id;
            private readonly int points;
            private readonly int pointsNeeded;
            /// <summary>
            /// Held only in memory beside the serialized fields; DumpOriginal releases it.
            /// </summary>
            [NonSerialized] private ResearchItem original;

            public SavedResearchItem(ResearchItem researchItem) {
                id = researchItem.Id;
                points = researchItem.Points;
                pointsNeeded = researchItem.PointsNeeded;
                original = researchItem;
            }

            public ResearchItem Load() {
                // The indexer throws KeyNotFoundException if the saved id is not in ResearchIndex.
                ResearchItem researchItem = ResearchIndex[id];
                // An item saved exactly complete stays complete even if its definition needs a
                // different count: 5 of 5 saved against a definition needing 10 loads as 10.
                // Partial progress is copied as is, so 3 of 5 loads as 3.
                researchItem.Points = points == pointsNeeded ? researchItem.PointsNeeded : points;
                return researchItem;
            }

            public void DumpOriginal() {
                original = null;
            }
        }

        public enum Research {
            TrackSpeed,
            StationCount,
            Shunting,
            AutomaticRouting,
            AutomationStoppedStation,
            AutomationArriveStation,
            AutomationAutoAccept,
            NotificationTrains
        }

        public enum ResearchCategory {
            Automation,
            Shunting,
            Tracks,
            Station,
            Notification
        }

        /// <summary>
        /// Order matters here. Within a category it is the unlock order used by IsAvailable, and
        /// within a research kind ResearchedValue uses the last finished item. The trailing numbers
        /// are the points needed and the granted value.
        /// </summary>
        public static readonly System.Collections.Generic.List<ResearchItem> ResearchDefinitions =
            new System.Collections.Generic.List<ResearchItem> {
                new ResearchItem("sc1", ResearchCategory.Station, Research.StationCount, "Control Room – 7 stations",
                    "Upgrades control room to operate up to 7 stations.",
                    4, 7),
                new ResearchItem("sc2", ResearchCategory.Station, Research.StationCount, "Control Room – 12 stations",
                    "Upgrades control room to operate up to 12 stations.",
                    10, 12),
                new ResearchItem("sc3", ResearchCategory.Station, Research.StationCount, "Control Room – 20 stations",
                    "Upgrades control room to operate up to 20 stations.", 20, 20),
                new ResearchItem("sh", ResearchCategory.Shunting, Research.Shunting, "Shunting",
                    "Unlocks train shunting and shunting semaphore.", 5),
                new ResearchItem("ts1", ResearchCategory.Tracks, Research.TrackSpeed, "Track speed - 70 kmph",
                    "Upgrades tracks to allow speeds up to 70 kmph.", 4, 70),
                new ResearchItem("ts2", ResearchCategory.Tracks, Research.TrackSpeed, "Track speed - 120 kmph",
                    "Upgrades tracks to allow speeds up to 120 kmph.", 10, 120),
                new ResearchItem("ts3", ResearchCategory.Tracks, Research.TrackSpeed, "Track speed - 200 kmph",
                    "Upgrades tracks to allow speeds up to 200 kmph.", 20, 200),
                new ResearchItem("ar", ResearchCategory.Automation, Research.AutomaticRouting, "Automatic Routing",
                    "Unlocks automated semaphore that can sets the switches automatically.", 5),
                new ResearchItem("automationStation", ResearchCategory.Automation, Research.AutomationStoppedStation,
                    "Station Automation",
                    "Unlocks the train automation. Respond to the event when train stops at a station.", 5),
                new ResearchItem("automationArrive", ResearchCategory.Automation, Research.AutomationArriveStation,
                    "Station Arrive",
                    "Unlocks automation event when a train arrives at a station.", 5),
                new ResearchItem("automationAutoAccept", ResearchCategory.Automation,
                    Research.AutomationAutoAccept, "Auto-accept",
                    "Unlocks option to auto-accept arriving trains into a station.", 5),
                new ResearchItem("notificationTrains", ResearchCategory.Notification, Research.NotificationTrains,
                    "Trains panel",
                    "Unlocks train option in the menu. See all trains that needs your attention.", 5)
            };

        /// <summary>
        /// Groups the same item instances by research kind; Awake uses this as the starting
        /// progress.
        /// </summary>
        private static readonly ILookup<Research, ResearchItem> ResearchCatalog =
            ResearchDefinitions.ToLookup(item => item.Research);

        /// <summary>
        /// ToDictionary needs every Id to be unique, or it throws while the static fields are
        /// initialized.
        /// </summary>
        public static readonly Dictionary<string, ResearchItem> ResearchIndex =
            ResearchDefinitions.ToDictionary(item => item.Id);

        public Image ButtonImage;

        private UIElements.Blinker buttonBlinker;

        public Colors Colors;
        public ILookup<Research, ResearchItem> ResearchProgress;

        /// <summary>
        /// The values ResearchedValue returns before any item of that kind is finished: 4 stations
        /// and speed 30. Only these two kinds have a baseline.
        /// </summary>
        private readonly Dictionary<Research, int> InitialValue = new Dictionary<Research, int>() {
            {Research.StationCount, 4},
            {Research.TrackSpeed, 30}
        };

        public ResearchItem CurrentResearch { get; private set; }

        private void Awake() {
            // The definitions are static and outlive any one controller, so their points are
            // zeroed here before the catalog becomes this controller's progress.
            ResearchDefinitions.ForEach(item => item.Points = 0);
            ResearchProgress = ResearchCatalog;
            buttonBlinker = ButtonImage.gameObject.AddComponent<Blinker>();
            buttonBlinker.Colorable = new ColorableImage(ButtonImage, Colors);
        }

        private void Update() {
            // The research button blinks while nothing is being researched.
            if (CurrentResearch == null && buttonBlinker) {
                buttonBlinker.EnsureBlinking();
            } else {
                buttonBlinker.EnsureNotBlinking();
            }
        }

        public void Advance() {
            // With no current research the point is discarded.
            if (CurrentResearch == null) return;

            // Adds one point per call. Once the item reaches PointsNeeded, CheckCompletion raises
            // the event and frees the slot.
            CurrentResearch.Advance();
            CheckCompletion();
        }

        public bool HasResearched(Research research) {
            // Single needs exactly one item for the kind. That fits kinds like Shunting or
            // AutomaticRouting, not the three-step StationCount or TrackSpeed.
            ResearchItem researchItem = ResearchProgress[research].Single();
            return researchItem.IsFinished();
        }

        public int ResearchedValue(Research research) {
            // Takes the last finished item in definition order. With sc1 and sc2 finished this
            // gives 12; with none finished it falls back to InitialValue, which is 4 for
            // StationCount.
            ResearchItem researchItem = ResearchProgress[research]
                .LastOrDefault(item => item.IsFinished());

            if (researchItem == null)
                return InitialValue[research];

            // Value is nullable, so the cast needs an item that defines one.
            return (int) researchItem.Value;
        }


        public void StartResearch(ResearchItem item) {
            // Locked items are ignored. An available item replaces any current research, and the
            // old item keeps the points stored on it.
            if (!IsAvailable(item)) return;

            CurrentResearch = item;
        }

        public bool IsAvailable(ResearchItem item) {
            List<ResearchItem> items = GetResearchByCategory(item.Category).ToList();
            var index = items.IndexOf(item);

            // Items unlock in category order: the first item in a category is always available,
            // and each later one opens once its predecessor is finished. In Automation,
            // automationStation needs ar done, and automationArrive needs automationStation.
            return index == 0 || items[index - 1].IsFinished();
        }

        public void CompleteResearch(Research research) {
            // Finishes the first unfinished item of the kind and sends it through CheckCompletion
            // so the usual event fires. This also clears whatever was being researched. It does
            // nothing when every item of the kind is done.
            ResearchItem notResearchedItem = GetNotResearchedItem(research);

            if (notResearchedItem == null) return;

            notResearchedItem.Finish();
            CurrentResearch = notResearchedItem;
            CheckCompletion();
        }

        public IEnumerable<ResearchItem> GetResearchByCategory(ResearchCategory category) {
            // Evaluated lazily in definition order, which IsAvailable relies on.
            return ResearchDefinitions.Where(item => item.Category == category);
        }

        private ResearchItem GetNotResearchedItem(Research research) {
            return ResearchProgress[research]
                .FirstOrDefault(researchItem => !researchItem.IsFinished());
        }

        private void CheckCompletion() {
            // Fires once per item, because CurrentResearch is cleared right after.
            if (CurrentResearch == null || !CurrentResearch.IsFinished()) return;

            // Listeners receive the research kind, not the item.
            EventManager.TriggerEvent("ResearchComplete", CurrentResearch.Research);
            CurrentResearch = null;
        }

        /// <summary>
        /// Only Points changes; the other fields are readonly, so one instance holds both the
        /// definition and the progress.
        /// </summary>
        [Serializable]
        public class ResearchItem {
            public readonly string Id;
            public readonly ResearchCategory Category;
            public readonly string Title;
            public readonly string Description;
            public readonly int PointsNeeded;
            public readonly Research Research;
            public readonly int? Value;

            public ResearchItem(string id, ResearchCategory category, Research research, string title,
                string description,
                int pointsNeeded, int? value = null) {
                Id = id;
                Category = category;
                Research = research;
                Title = title;
                Description = description;
                PointsNeeded = pointsNeeded;
                Value = value;
            }

            public int Points { get; set; }

            public void Advance() {
                ++Points;
            }

            public bool IsFinished() {
                // Uses >= so that points past the requirement still count as finished.
                return Points >= PointsNeeded;
            }

            public void Finish() {
                // Sets points exactly to the requirement, which SavedResearchItem.Load treats as
                // complete.
                Points = PointsNeeded;
            }
        }
    }
}
