using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Global event bus keyed by string. Listeners receive the argument array passed to TriggerEvent.
/// </summary>
public class EventManager : MonoBehaviour
{
    [System.Serializable]
    public class MyUnityEvent : UnityEvent<object[]>
    {
    }

    private Dictionary<string, MyUnityEvent> eventDictionary;
    private HashSet<UnityAction<object[]>> transientListeners;

    /// <summary>
    /// The string values are the event keys, and some differ from the constant names (RoutingExited
    /// is "routingDisabled"). Always refer to events through these constants.
    /// </summary>
    public const string NodeClicked = "nodeClicked";
    public const string NodeRightClicked = "nodeRightClicked";
    public const string TrainWaiting = "trainWaiting";
    public const string TrainSpawned = "trainSpawned";
    public const string TrainStopped = "trainStopped";
    public const string TrainInfoShown = "trainInfoShown";
    public const string ContractInfoShown = "contractInfoShown";
    public const string StationInfoShown = "stationInfoShown";
    public const string TrainDirectionChanged = "trainDirectionChanged";
    public const string TrainDetached = "trainDetached";
    public const string TrainAttached = "trainAttached";
    public const string TrainDisposed = "trainDisposed";
    public const string PathCreated = "pathCreated";
    public const string TrainStoppedAtSemaphore = "trainStoppedAtSemaphore";
    public const string RoutingExited = "routingDisabled";
    public const string TrainScheduleFinished = "trainAtTerminus";
    public const string NothingRightClicked = "nothingRightClicked";
    public const string ShortShunting = "shortShunting";
    public const string LevelStarted = "LevelStarted";
    public const string LevelCompleted = "LevelCompleted";
    public const string LevelFailed = "LevelFailed";
    public const string ResearchComplete = "ResearchComplete";
    public const string ActiveContractRejected = "ActiveContractRejected";
    public const string RunThrough = "RunThrough";

    private static EventManager eventManager;

    /// <summary>
    /// Searches the scene whenever the cached manager is missing or destroyed, because Unity
    /// objects compare equal to null once destroyed. Logs an error and returns null if no manager
    /// is found.
    /// </summary>
    public static EventManager instance
    {
        get
        {
            if (!eventManager)
            {
                eventManager = FindObjectOfType(typeof(EventManager)) as EventManager;

                if (!eventManager)
                {
                    Debug.LogError("There needs to be one active EventManger script on a GameObject in your scene.");
                }
                else
                {
                    eventManager.Init();
                }
            }

            return eventManager;
        }
    }

    /// <summary>
    /// Creates the collections only when they are absent, so calling Init again on the same object
    /// keeps existing listeners.
    /// </summary>
    private void Init()
    {
        if (eventDictionary == null)
        {
            eventDictionary = new Dictionary<string, MyUnityEvent>();
        }

        if (transientListeners == null)
        {
            transientListeners = new HashSet<UnityAction<object[]>>();
        }
    }

    /// <summary>
    /// Removes every transient listener from every event, then forgets them all. Non-transient
    /// listeners stay registered.
    /// </summary>
    public static void ClearTransient()
    {
        instance.eventDictionary.Values.ForEach(unityEvent =>
        {
            instance.transientListeners.ForEach(unityEvent.RemoveListener);
        });
        instance.transientListeners.Clear();
    }

    public static void StartListening(string eventName, UnityAction<object[]> listener, bool transient = false)
    {
        MyUnityEvent thisEvent = null;

        /// <note>
        /// Switched from using eventManager to instance to fix bug of collision between levels. There were issues when
        /// both the previous level's Unity destroy and a new level's Awake or Start methods ran in the same frame. In
        /// these cases, eventManager would be null because it's Destroy makes it return null, even if there's a new
        /// instance. By using instance instead, there is always a valid eventManager because if the old one is null or
        /// destroyed then it will use the one that was created by a new scene's Awake or Start.
        /// </note>
        if (instance.eventDictionary.TryGetValue(eventName, out thisEvent))
        {
            thisEvent.AddListener(listener);
        }
        else
        {
            // The first listener for a name creates its event.
            thisEvent = new MyUnityEvent();
            thisEvent.AddListener(listener);
            instance.eventDictionary.Add(eventName, thisEvent);
        }

        // Transient listeners are tracked by delegate only. A delegate added to several events is
        // removed from all of them by ClearTransient.
        if (transient)
            instance.transientListeners.Add(listener);
    }

    public static void StopListening(string eventName, UnityAction<object[]> listener)
    {
        // Uses the cached field, not instance, so no scene search happens when no manager has been
        // found or the cached one was destroyed.
        if (eventManager == null)
            return;

        MyUnityEvent thisEvent = null;

        if (instance.eventDictionary.TryGetValue(eventName, out thisEvent))
            thisEvent.RemoveListener(listener);

        // This also drops the delegate from the transient set, so ClearTransient will no longer
        // remove it from any other events it is still registered on.
        instance.transientListeners.Remove(listener);
    }

    public static void TriggerEvent(string eventName, params object[] args)
    {
        MyUnityEvent thisEvent = null;

        // Names that have never had a listener are ignored.
        if (instance.eventDictionary.TryGetValue(eventName, out thisEvent))
            thisEvent.Invoke(args);
    }
}
