/*
 * Runs the train simulation on the game board. Each frame it logs station visits, releases trains
 * whose stop time is over, removes or converts finished trains, spawns scheduled trains onto free
 * tracks, moves every train and merges shunting trains. Live trains are indexed twice, by schedule
 * and by UUID. Every spawn, dispose and conversion keeps both dictionaries in step and announces
 * itself through EventManager. Nested classes handle the queue of trains waiting for a track and
 * the save and load of the whole controller state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Game.Automation;
using Game.Board;
using Game.Contract;
using Game.Hud;
using Game.Railroad;
using Game.Schedule;
using Game.Time;
using Game.Train;
using JetBrains.Annotations;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Game
{
  public class TrainController : MonoBehaviour
  {
    /// <summary>
    /// Lower bound for the end of a scheduled stop on non-prototype trains. It is measured from the
    /// moment the stop is logged, even if the timetable asks for less.
    /// </summary>
    public static readonly TimeSpan SHORTEST_POSSIBLE_STOP = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Length used for implicit stops, and the minimum length used for stops of prototype trains.
    /// </summary>
    public static readonly TimeSpan DEFAULT_STOP_DURATION = TimeSpan.FromMinutes(1);
    public Timetable Timetable;
    public GameBoard GameBoard;
    public BoardTrain TrainPrefab;
    public TimeController TimeController;
    public DetailPanel DetailPanel;
    public AutomationController AutomationController;

    /// <summary>
    /// Maps every known schedule to its live train. InitTrainHistory seeds entries with null values
    /// for schedules whose trains have not spawned yet, which TrainsToDispatchCount relies on.
    /// </summary>
    private readonly Dictionary<ScheduledTrain, Train.Train> trainsBySchedule =
        new Dictionary<ScheduledTrain, Train.Train>();

    /// <summary>
    /// Every train currently on the board, including ad hoc locomotives that are only added here.
    /// </summary>
    private readonly Dictionary<string, Train.Train> trainsByUuid = new Dictionary<string, Train.Train>();
    private readonly WaitingToSpawn waitingToSpawn = new WaitingToSpawn();
    /// <summary>
    /// Counter that produces "Lo" reporting numbers for locomotive schedules. It is saved and
    /// restored so numbers keep counting up after a load.
    /// </summary>
    private int locomotiveNumber;

    public IEnumerable<Train.Train> Trains => trainsByUuid.Values;
    public IEnumerable<ScheduledTrain> WaitingToEnter => waitingToSpawn;

    private void Update()
    {
      Tick();
    }

    /// <summary>
    /// The order matters. Visits are logged before Depart checks their end times. Finished trains
    /// are disposed before anything spawns, so their tracks can be reused in the same frame. Queued
    /// trains get a free track before the newly due one does. Movement and merging come last, so
    /// they act on the updated set of trains.
    /// </summary>
    private void Tick()
    {
      LogVisits();
      Depart();
      Dispose();
      SpawnWaiting();
      SpawnNew();
      MoveTrains();
      MergeTrains();
    }

    /// <summary>
    /// Also destroys the board objects of all trains and resets the locomotive counter.
    /// SavedTrainController.Load calls this before rebuilding the state.
    /// </summary>
    public void Clear()
    {
      Trains.ForEach(train =>
      {
        if (train.BoardTrain != null)
        {
          train.BoardTrain.Clear();
        }
      });
      trainsByUuid.Clear();
      trainsBySchedule.Clear();
      waitingToSpawn.Clear();

      locomotiveNumber = 0;
    }

    /// <summary>
    /// Replaces the schedule index with null entries. A train spawned later fills its entry, and a
    /// disposed train removes it.
    /// </summary>
    public void InitTrainHistory(List<ScheduledTrain> scheduledTrains)
    {
      trainsBySchedule.Clear();
      scheduledTrains.ForEach(train => trainsBySchedule.Add(train, null));
    }

    /// <summary>
    /// Returns null both for unknown schedules and for known schedules whose train has not spawned
    /// yet.
    /// </summary>
    public Train.Train GetTrainBySchedule(ScheduledTrain scheduledTrain)
    {
      if (!trainsBySchedule.ContainsKey(scheduledTrain))
      {
        return null;
      }

      return trainsBySchedule[scheduledTrain];
    }

    public Train.Train GetTrainByUuid(string uuid)
    {
      if (!trainsByUuid.ContainsKey(uuid))
      {
        return null;
      }

      return trainsByUuid[uuid];
    }

    private void MoveTrains()
    {
      Trains.ForEach(train => train.BoardTrain.Move());
    }

    /// <summary>
    /// A visit is only considered when head and tail occupy the same node, meaning the whole train
    /// is on one station track. The train must also report that track as a station track to visit.
    /// </summary>
    private void LogVisits()
    {
      if (trainsByUuid == null)
      {
        return;
      }

      Trains.ForEach(train =>
      {
        if (train.Head == null || train.Tail == null)
        {
          return;
        }

        if (train.Head != train.Tail)
        {
          return;
        }

        if (train.StationTrackToVisit(train.Head))
        {
          LogVisit(train, (Track) train.Head);
        }
      });
    }

    /// <summary>
    /// Turns the train's arrival on a station track into a StationVisit and notifies automation.
    /// Shunting trains are ignored. The visit is logged when the station is in the schedule or the
    /// train counts it as an implicit unvisited stop.
    /// </summary>
    private void LogVisit(Train.Train train, Track track)
    {
      if (train.OperationMode == OperationMode.Shunting)
      {
        return;
      }

      var station = track.Station;
      StationVisit scheduledVisit = train.Schedule.Visits.Find(stop => Equals(stop.Station, station));
      var isImplicit = train.ImplicitUnvisited(track);
      if (scheduledVisit == null && !isImplicit)
      {
        Debug.Log("Destination not found in train schedule");
        return;
      }

      // A moving train is only logged when it passes a scheduled non-stop station. Scheduled stops
      // and implicit stops wait until the train has come to a standstill.
      if (train.CurrentSpeed != 0)
      {
        if (isImplicit || !scheduledVisit.NonStop)
        {
          return;
        }
      }

      // Prototype trains start their visit at the current time rounded up by CeilToNextMinute.
      // Other trains start it at the exact current time.
      TimeSpan from = train.Schedule.IsPrototype
          ? TimeController.CeilToNextMinute(TimeController.CurrentTime, TimeSpan.Zero)
          : TimeController.CurrentTime;
      StationVisit visit;
      if (isImplicit)
      {
        TimeSpan to = from + DEFAULT_STOP_DURATION;
        visit = new StationVisit(from, to, station, track, false, train.Direction);
      }
      else if (scheduledVisit.NonStop)
      {
        visit = new StationVisit(from, station, track, train.Direction);
      }
      else
      {
        // The stop ends at the scheduled time, but never before the minimal stop. Example: a
        // non-prototype train logged at 10:04:50 with a scheduled end of 10:05:00 gets a minimum
        // of 10:05:20, so the visit ends at 10:05:20. With a scheduled end of 10:07 it ends at
        // 10:07.
        TimeSpan scheduledTo = scheduledVisit.To;
        TimeSpan minimalTo = from.Add(train.Schedule.IsPrototype ? DEFAULT_STOP_DURATION : SHORTEST_POSSIBLE_STOP);
        TimeSpan to = scheduledTo.CompareTo(minimalTo) > 0 ? scheduledTo : minimalTo;
        visit = new StationVisit(from, to, station, track, scheduledVisit.Terminus, train.Direction);
      }

      train.AddVisit(visit);
      // The stopped train's own contract automation reacts first. After that, the automation of
      // every train with a contract is checked against this train's contract and track.
      if (train.Schedule?.Contract?.Automation?.Count > 0)
      {
        AutomationController.TrainStopped(train.Schedule.Contract.Automation, track);
      }

      if (train.Schedule?.Contract != null)
      {
        Trains.ForEach(t =>
        {
          if (t.Schedule?.Contract?.Automation == null)
          {
            return;
          }

          AutomationController.CheckForOtherTrainStopped(t.Schedule.Contract.Automation, train.Schedule.Contract,
              track);
        });
      }

      EventManager.TriggerEvent("trainStopped", train, track);
    }

    /// <summary>
    /// Ends every stop whose To time has passed. A train with no further station raises
    /// "trainAtTerminus". The Station stop reason is removed unless the train is waiting for reuse,
    /// which lets it move on.
    /// </summary>
    private void Depart()
    {
      if (trainsByUuid == null)
      {
        return;
      }

      // ToList takes a snapshot before the handler runs, so event handlers can change the set of
      // trains without breaking the loop.
      Trains.Where(train => train.LastStation != null && !train.LastStation.Departed &&
                            train.LastStation.To.CompareTo(TimeController.CurrentTime) < 0)
          .ToList()
          .ForEach(train =>
          {
            if (train.NextStation() == null)
            {
              EventManager.TriggerEvent("trainAtTerminus", train);
            }

            train.LastStation.Departed = true;
            if (!train.WaitingForReuse)
            {
              train.StopReasons.Remove(StopReason.Station);
            }
          });
    }

    /// <summary>
    /// Replaces a train with a new train that runs its schedule's ConvertsTo schedule. The new
    /// train keeps the same board object, position, speed, vehicles and stop reasons. If the side
    /// panel was showing the old train, it is repointed to the new one.
    /// </summary>
    public Train.Train ConvertTrain(Train.Train train)
    {
      var convertedInSideRack = DetailPanel.LeftPanel == DetailPanel.Panel.Train &&
                                DetailPanel.TrainInfo.Train == train;
      Track spawnOnTrack = (Track) train.Head;

      // Passing false keeps the board GameObject alive, so the new train is attached to it instead
      // of a fresh instance.
      DisposeTrain(train, false);

      Train.Train newTrain = SpawnTrain(train.Schedule.ConvertsTo, spawnOnTrack, train.BoardTrain);

      // Computed before HeadsTowards is copied over. Until then, newTrain still carries the
      // heading that InitTrain derived from the converted schedule. If that heading differs, the
      // copied heading is flipped afterwards with ChangeDirection.
      bool changeDirection = newTrain.OperationMode != OperationMode.Shunting &&
                             newTrain.HeadsTowards != train.HeadsTowards;
      newTrain.HeadPosition = train.HeadPosition;
      newTrain.StopReasons = new HashSet<StopReason>(train.StopReasons);
      newTrain.CurrentSpeed = train.CurrentSpeed;
      newTrain.Vehicles = new List<Vehicle>(train.Vehicles);
      newTrain.LastMessageTime = train.LastMessageTime;
      newTrain.HeadsTowards = train.HeadsTowards;
      newTrain.OperationMode = train.OperationMode;

      if (newTrain.OperationMode == OperationMode.Shunting)
      {
        newTrain.ToggleShunting();
      }

      if (changeDirection)
      {
        newTrain.ChangeDirection();
      }
      else
      {
        newTrain.BoardTrain.Refresh();
      }

      // A prototype's converted schedule is not in the repository yet, so it is registered here.
      if (train.Schedule.IsPrototype)
      {
        GameController.ScheduledTrainRepository.AddTrain(train.Schedule.ConvertsTo);        
      }

      if (convertedInSideRack)
      {
        DetailPanel.TrainInfo.Train = newTrain;
      }

      return newTrain;
    }

    /// <summary>
    /// A train is taken off the board when it reaches a sink, or when it has departed from a
    /// terminus stop and its schedule does not keep it there. Trains whose schedule converts to
    /// another one are converted instead, unless they occupy a Sink node.
    /// </summary>
    private void Dispose()
    {
      if (trainsByUuid == null)
      {
        return;
      }

      Trains.Where(train => train.InSink ||
                            (train.Stops.Any() && train.Stops.Last().Terminus &&
                             train.Stops.Last().Departed && !train.Schedule.KeepAtTerminus)).ToList()
          .ForEach(train =>
          {
            if (train.Schedule.ConvertsTo == null)
            {
              DisposeTrain(train);
            }
            else if (train.OccupiedNodes.OfType<Sink>().Any())
            {
              DisposeTrain(train);
            }
            else
            {
              ConvertTrain(train);
            }
          });
    }

    /// <summary>
    /// Looks at one schedule per frame, the one the timetable says is next to prepare at the
    /// current time. Schedules with ConvertsFrom are skipped because their trains only appear
    /// through ConvertTrain. A train that cannot be placed raises "trainWaiting" and joins the
    /// waiting queue.
    /// </summary>
    private void SpawnNew()
    {
      ScheduledTrain newTrain = Timetable.NextToPrepare(TimeController.CurrentTime);
      if (newTrain == null)
      {
        return;
      }

      if (newTrain.ConvertsFrom != null)
      {
        return;
      }

      if (SpawnIfPossible(newTrain))
      {
        return;
      }

      EventManager.TriggerEvent("trainWaiting", newTrain);
      waitingToSpawn.Add(newTrain);
    }

    /// <summary>
    /// Returns false without spawning when the first station does not auto-accept trains. Such
    /// trains stay queued until SpawnManuallyAcceptedTrain places them. It also returns false when
    /// FindFreeTrack finds no track.
    /// </summary>
    private bool SpawnIfPossible(ScheduledTrain newTrain)
    {
      Station station = newTrain.FirstStation;
      if (!station.AutoAccept)
      {
        return false;
      }
      Track trackToPut = FindFreeTrack(newTrain);        
      if (trackToPut == null)
      {
        return false;
      }

      SpawnTrain(newTrain, trackToPut);
      return true;
    }

    /// <summary>
    /// Registers the prototype schedule in the repository and spawns it on the first free track of
    /// its first station.
    /// </summary>
    public Train.Train SpawnContractPrototype(ScheduledTrain prototypeSchedule)
    {
      GameController.ScheduledTrainRepository.AddTrain(prototypeSchedule);
      Track trackToPut = FindFreeTrack(prototypeSchedule);
      return SpawnTrain(prototypeSchedule, trackToPut);
    }

    /// <summary>
    /// trackNr is used as a key into the first station's Tracks. The train is dequeued before
    /// spawning, which also removes it from that station's WaitingTrains.
    /// </summary>
    public void SpawnManuallyAcceptedTrain(ScheduledTrain train, int trackNr)
    {
      Track track = train.FirstStation.Tracks[trackNr];
      waitingToSpawn.Remove(train);
      SpawnTrain(train, track);
    }

    private void SpawnWaiting()
    {
      if (waitingToSpawn == null)
      {
        return;
      }
      // Spawned trains are collected and removed after the loop, because the waiting list cannot
      // change while it is being enumerated.
      var spawned = new HashSet<ScheduledTrain>();
      waitingToSpawn.ForEach(train =>
      {
        if (SpawnIfPossible(train))
        {
          spawned.Add(train);
        }
      });
      waitingToSpawn.Remove(spawned);
    }

    [DebugMethod]
    public void SpawnDebugTrain(Track trackToPut)
    {
      // Create train template
      var newTrain = new ScheduledTrainBuilder(
              reportingNumber: "xxxx",
              spawnTime: TimeController.CurrentTime,
              direction: RailroadDirection.East)
          .HavingMaxSpeed(200)
          .HavingLocomotive()
          .HavingPassengerCars(3)
          .WithStop(GameController.StationRepository.GetFirst(), trackNumber: 1, TimeSpan.FromMinutes(1))
          .WithTransit(TimeSpan.FromSeconds(30))
          .WithTerminus(GameController.StationRepository.GetFirst(), trackNumber: 1)
          .Build();
      SpawnTrain(newTrain, trackToPut);
    }

    /// <summary>
    /// Creates a fresh board object under the GameBoard transform and hands it to the overload that
    /// builds the train.
    /// </summary>
    private Train.Train SpawnTrain(ScheduledTrain newTrain, Track trackToPut)
    {
      BoardTrain boardTrain = Instantiate(TrainPrefab);
      boardTrain.transform.SetParent(GameBoard.transform, false);
      return SpawnTrain(newTrain, trackToPut, boardTrain);
    }

    /// <summary>
    /// Builds the Train from the schedule, places it on the track through InitTrain and registers
    /// it in both indexes. The schedule entry is overwritten, so a null placeholder from
    /// InitTrainHistory gets filled.
    /// </summary>
    private Train.Train SpawnTrain(ScheduledTrain newTrain, Track trackToPut, BoardTrain boardTrain)
    {
      Train.Train train = ScriptableObject.CreateInstance<Train.Train>();
      train.InitTrain(newTrain, trackToPut, boardTrain);

      trainsBySchedule[train.Schedule] = train;
      trainsByUuid[train.Uuid] = train;

      EventManager.TriggerEvent("trainSpawned", train);
      return train;
    }

    /// <summary>
    /// Used for a Train whose fields are already set, so InitTrain is not called. It only creates a
    /// board object and links it and the train in both directions. The caller must register the
    /// train itself.
    /// </summary>
    private void SpawnLoadedTrain(Train.Train train)
    {
      var boardTrain = Instantiate(TrainPrefab);
      boardTrain.transform.SetParent(GameBoard.transform, false);
      train.BoardTrain = boardTrain;
      boardTrain.Train = train;
      train.BoardTrain.Refresh();
    }

    public void DisposeTrain(Train.Train train)
    {
      DisposeTrain(train, true);
    }

    /// <summary>
    /// Removes the train from both indexes, releases every node it occupies and marks both the
    /// train and its schedule as disposed. The board GameObject is destroyed only when
    /// destroyBoardTrain is true.
    /// </summary>
    private void DisposeTrain(Train.Train train, bool destroyBoardTrain)
    {
      trainsByUuid.Remove(train.Uuid);
      trainsBySchedule.Remove(train.Schedule);

      train.OccupiedNodes.ForEach(node => node.ReleaseTrain(train));
      train.Disposed = true;
      train.Schedule.Disposed = true;

      if (destroyBoardTrain)
      {
        Destroy(train.BoardTrain.gameObject);
      }

      EventManager.TriggerEvent("trainDisposed", train);
    }

    /// <summary>
    /// Tries the schedule's PrepareTrack first. Otherwise it takes the first active, free track of
    /// the first station in enumeration order. Returns null when none qualifies.
    /// </summary>
    private static Track FindFreeTrack(ScheduledTrain newTrain)
    {
      Track spawnOnTrack = null;
      Track preferred = newTrain.PrepareTrack;
      if (CanSpawnTrainOn(preferred))
      {
        spawnOnTrack = preferred;
      }
      else
      {
        foreach (Track trySpawnOn in newTrain.FirstStation.Tracks.Values)
        {
          if (!CanSpawnTrainOn(trySpawnOn))
          {
            continue;
          }

          spawnOnTrack = trySpawnOn;
          break;
        }
      }

      return spawnOnTrack;
    }

    private static bool CanSpawnTrainOn(Track track)
    {
      return track.Active && track.AllocationState == Node.State.Free;
    }

    /// <summary>
    /// Splits one locomotive off an end of the train into a new ad hoc train on the same head node.
    /// With locomotives at both ends, the last vehicle is the one taken. Trains without a
    /// locomotive at either end are left unchanged.
    /// </summary>
    public void DetachLocomotive(Train.Train originalTrain)
    {
      RailroadDirection locomotiveDirection;
      if (originalTrain.Vehicles.First() is Locomotive && originalTrain.Vehicles.Last() is Locomotive)
      {
        locomotiveDirection = originalTrain.Direction.Opposite();
      }
      else if (originalTrain.Vehicles.First() is Locomotive)
      {
        locomotiveDirection = originalTrain.Direction;
      }
      else if (originalTrain.Vehicles.Last() is Locomotive)
      {
        locomotiveDirection = originalTrain.Direction.Opposite();
      }
      else
      {
        return;
      }

      Vehicle locomotive = locomotiveDirection == originalTrain.Direction
          ? originalTrain.Vehicles.First()
          : originalTrain.Vehicles.Last();

      float trainHeadPosition;
      float locomotiveHeadPosition;

      // When the locomotive leaves backwards, positions are mirrored on the single node. Example:
      // node length 100, HeadPosition 80 and train length 50 give a tail at 30. The detached
      // locomotive then gets head position 100 − 30 = 70, and the remaining train keeps 80.
      if (locomotiveDirection != originalTrain.Direction)
      {
        if (originalTrain.Head != originalTrain.Tail)
        {
          // Currently not supported
          return;
        }

        float originalTrainTail = originalTrain.HeadPosition - originalTrain.Length;
        float nodeLength = originalTrain.Head.Length;
        trainHeadPosition = nodeLength - originalTrainTail;
        locomotiveHeadPosition = originalTrain.HeadPosition;
      }
      else
      {
        // A front locomotive takes the current head position. The remaining train's head moves
        // back by one vehicle piece length.
        trainHeadPosition = originalTrain.HeadPosition;
        locomotiveHeadPosition = originalTrain.HeadPosition - TrainMetrics.PieceLength;
      }

      // Marks the node as shunting, which lets MergeTrains find it later when trains on it should
      // be joined again.
      originalTrain.Head.AllocationState = Node.State.Shunting;

      // Built by hand instead of through SpawnTrain, so no InitTrain placement happens and
      // trainsBySchedule is not updated. Only the UUID index gets the new train.
      Train.Train newTrain = ScriptableObject.CreateInstance<Train.Train>();
      newTrain.Uuid = Guid.NewGuid().ToString();
      newTrain.Schedule = CreateLocomotiveSchedule();
      newTrain.StopReasons = new HashSet<StopReason>();
      newTrain.HeadsTowards = locomotiveDirection == originalTrain.Direction
          ? originalTrain.HeadsTowards
          : originalTrain.BacksFrom;
      newTrain.Stops = new List<StationVisit>();
      newTrain.Vehicles = new List<Vehicle> {locomotive};
      newTrain.HeadPosition = trainHeadPosition;
      newTrain.CurrentSpeed = originalTrain.CurrentSpeed;
      newTrain.AdHoc = true;
      newTrain.OccupiedNodes = new List<Node> {originalTrain.Head};

      originalTrain.HeadPosition = locomotiveHeadPosition;
      originalTrain.Vehicles.Remove(locomotive);

      originalTrain.BoardTrain.Refresh();

      SpawnLoadedTrain(newTrain);
      trainsByUuid[newTrain.Uuid] = newTrain;

      EventManager.TriggerEvent("trainDetached", originalTrain, newTrain);
    }

    /// <summary>
    /// Spawns a lone locomotive on a shunting track. Its schedule is built with a single origin
    /// visit, which is cleared once the train exists, leaving the locomotive with no scheduled
    /// visits.
    /// </summary>
    public Train.Train SpawnFreeLocomotive(Track shuntingTrack, RailroadDirection direction)
    {
      var origin = new StationVisit(TimeController.CurrentTime, shuntingTrack.Station, shuntingTrack, direction);
      ScheduledTrain locomotiveSchedule = CreateLocomotiveSchedule(origin);
      Train.Train newTrain = SpawnTrain(locomotiveSchedule, shuntingTrack);
      newTrain.AdHoc = true;
      newTrain.Schedule.Visits.Clear();

      return newTrain;
    }

    /// <summary>
    /// Each call uses a new "Lo" number and registers the schedule in the repository. Without a
    /// vehicle argument it uses a new Locomotive.
    /// </summary>
    private ScheduledTrain CreateLocomotiveSchedule([CanBeNull] StationVisit origin = null,
        [CanBeNull] Vehicle vehicle = null)
    {
      var newSchedule = new ScheduledTrain(
          contract: null,
          reportingNumber: string.Format("Lo{0}", locomotiveNumber++),
          maxSpeed: 55.555557f,
          visits: origin != null ? new List<StationVisit> {origin} : new List<StationVisit>(),
          vehicles: vehicle != null ? new List<Vehicle> {vehicle} : new List<Vehicle> {new Locomotive()},
          isPrototype: false,
          uuid: null);

      GameController.ScheduledTrainRepository.AddTrain(newSchedule);
      return newSchedule;
    }

    /// <summary>
    /// Collects the distinct shunting tracks occupied by trains that have a board object, and asks
    /// each one's Shunting for a pair of trains to merge. Tracks with no pair are skipped.
    /// </summary>
    private void MergeTrains()
    {
      List<Shunting> shuntingList = Trains.Where(train => train.BoardTrain != null)
          .SelectMany(train => train.OccupiedNodes)
          .OfType<Track>()
          .Where(track => track.AllocationState == Node.State.Shunting)
          .Distinct()
          .Select(track => track.Shunting)
          .ToList();

      foreach (Shunting shunting in shuntingList)
      {
        var trains = shunting.TrainsToMerge();
        if (trains == null)
        {
          continue;
        }

        Train.Train a = trains[0];
        Train.Train b = trains[1];

        if (!a.AdHoc && !b.AdHoc)
        {
          throw new NotImplementedException("if both trains not being ad hoc, merging does not work yet");
        }

        // The train kept is called adHocTrain. It receives the other train's vehicles, and the
        // other train is disposed after "trainAttached" is raised.
        Train.Train adHocTrain = a.AdHoc ? b : a;
        Train.Train otherTrain = a == adHocTrain ? b : a;

        // Vehicles are appended when both trains face the same way, and prepended when they face
        // opposite ways.
        if (adHocTrain.Direction == otherTrain.Direction)
        {
          adHocTrain.Vehicles.AddRange(otherTrain.Vehicles);
        }
        else
        {
          adHocTrain.Vehicles.InsertRange(0, otherTrain.Vehicles);
        }

        // The kept train's head moves forward by the other train's length when it is the eastbound
        // first train or the westbound second train of the pair.
        if ((adHocTrain.Direction == RailroadDirection.East && adHocTrain == a) ||
            (adHocTrain.Direction == RailroadDirection.West && adHocTrain == b))
        {
          adHocTrain.HeadPosition += otherTrain.Length;
        }

        if (adHocTrain.Direction == otherTrain.Direction)
        {
          adHocTrain.ChangeDirection();
        }
        else
        {
          adHocTrain.BoardTrain.Refresh();
        }

        EventManager.TriggerEvent("trainAttached", adHocTrain);
        DisposeTrain(otherTrain);
      }
    }

    public void ChangeTrainDirection(Train.Train train)
    {
      train.ChangeDirection();
      EventManager.TriggerEvent("trainDirectionChanged", train);
    }

    /// <summary>
    /// Counts schedules whose train has not spawned yet (null entry) plus live trains that are not
    /// disposed.
    /// </summary>
    public int TrainsToDispatchCount()
    {
      return trainsBySchedule.Values.Count(train => train == null || !train.Disposed);
    }

    /// <summary>
    /// Holds the controller state for saving: all live trains, references to the schedules waiting
    /// for a track, and the locomotive counter.
    /// </summary>
    [Serializable]
    public class SavedTrainController
    {
      private readonly List<SavedTrainFull> trains;
      private readonly List<ScheduledTrain.SavedScheduledTrainReference> waitingToSpawn;
      private readonly int locomotiveNumber;

      public SavedTrainController(TrainController trainController)
      {
        trains = trainController.Trains
            .Select(train => new SavedTrainFull(train))
            .ToList();
        waitingToSpawn = trainController.waitingToSpawn
            .Select(train => new ScheduledTrain.SavedScheduledTrainReference(train))
            .ToList();
        locomotiveNumber = trainController.locomotiveNumber;
      }

      /// <summary>
      /// Rebuilds the controller after Clear. Each saved train gets a new board object. A train
      /// whose schedule cannot be resolved is logged, its board object is destroyed and it is
      /// skipped. The rest are put in both indexes. Waiting schedules are reloaded through the
      /// batch Add, so stations see them again.
      /// </summary>
      public void Load(TrainController trainController)
      {
        trainController.Clear();

        trains.Select(savedTrain =>
                {
                  BoardTrain boardTrain = Instantiate(trainController.TrainPrefab);

                  boardTrain.transform.SetParent(trainController.GameBoard.transform, false);

                  Train.Train train = savedTrain.Load(boardTrain);
                  if (train == null)
                  {
                    Debug.LogWarning("Loaded train without schedule omitted: " + savedTrain.ReportingNumber);
                    Destroy(boardTrain.gameObject);
                    return null;
                  }

                  train.BoardTrain.Refresh();
                  return train;
                }).Where(train => train != null)
            .ForEach(train =>
            {
              trainController.trainsByUuid[train.Uuid] = train;
              trainController.trainsBySchedule[train.Schedule] = train;
            });

        trainController.waitingToSpawn.Add(waitingToSpawn.Select(train => train.Load()).ToList());
        trainController.locomotiveNumber = locomotiveNumber;
      }
    }

    /// <summary>
    /// Queue of schedules whose trains could not be placed yet. Every change is mirrored into the
    /// first station's WaitingTrains, so that list must be kept in step here and not edited
    /// elsewhere.
    /// </summary>
    private class WaitingToSpawn : IEnumerable<ScheduledTrain>
    {
      private readonly List<ScheduledTrain> waitingScheduledTrains = new List<ScheduledTrain>();

      public void Remove(ScheduledTrain scheduledTrain)
      {
        waitingScheduledTrains.Remove(scheduledTrain);
        scheduledTrain.FirstStation.WaitingTrains.Remove(scheduledTrain);
      }

      public void Remove(ICollection<ScheduledTrain> scheduledTrains)
      {
        waitingScheduledTrains.RemoveAll(scheduledTrains.Contains);
        scheduledTrains.ForEach(train => train.FirstStation.WaitingTrains.Remove(train));
      }

      public void Add(ScheduledTrain scheduledTrain)
      {
        waitingScheduledTrains.Add(scheduledTrain);
        scheduledTrain.FirstStation.WaitingTrains.Add(scheduledTrain);
      }

      /// <summary>
      /// Appends the batch, then groups the whole queue by first station and adds each group to
      /// that station's WaitingTrains.
      /// </summary>
      public void Add(IEnumerable<ScheduledTrain> scheduledTrains)
      {
        waitingScheduledTrains.AddRange(scheduledTrains);
        waitingScheduledTrains.GroupBy(train => train.FirstStation)
            .ForEach(trains => trains.Key.WaitingTrains.AddRange(trains));
      }

      /// <summary>
      /// Empties the WaitingTrains list of every station that has a queued train, then the queue
      /// itself.
      /// </summary>
      public void Clear()
      {
        waitingScheduledTrains.Select(train => train.FirstStation).Distinct()
            .ForEach(station => station.WaitingTrains.Clear());
        waitingScheduledTrains.Clear();
      }

      public IEnumerator<ScheduledTrain> GetEnumerator()
      {
        return waitingScheduledTrains.GetEnumerator();
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }
    }

    /// <summary>
    /// Snapshot of one live train, with nodes, schedule, stops and vehicles stored as saved
    /// references that are resolved again on load.
    /// </summary>
    [Serializable]
    private class SavedTrainFull
    {
      private readonly string uuid;
      private readonly SavedNodeReference headsTo;
      private readonly float headPosition;

      private readonly float currentSpeed;
      private readonly float targetSpeed;
      private readonly List<StopReason> stopReasons;
      private readonly int currentStopIndex;
      private readonly List<StationVisit.SavedStationVisit> stops;
      private readonly List<SavedNodeReference> occupiedNodes;
      private readonly ScheduledTrain.SavedScheduledTrainReference schedule;
      private readonly List<Vehicle.SavedVehicle> savedVehicles;
      private readonly bool adHoc;
      private readonly OperationMode operationMode;
      private readonly bool allVisitsOnTime;
      public readonly string ReportingNumber;

      /// <summary>
      /// Reference to the live train, kept only in memory and excluded from serialization.
      /// </summary>
      [NonSerialized] private readonly Train.Train original;

      public SavedTrainFull(Train.Train train)
      {
        Debug.Log("Saving " + train);
        uuid = train.Uuid;
        headsTo = new SavedNodeReference(train.HeadsTowards);
        headPosition = train.HeadPosition;

        targetSpeed = train.TargetSpeed;
        stopReasons = new List<StopReason>(train.StopReasons);
        currentStopIndex = train.CurrentStopIndex;
        stops = train.Stops.Select(stop => new StationVisit.SavedStationVisit(stop)).ToList();
        currentSpeed = train.CurrentSpeed;
        occupiedNodes = train.OccupiedNodes.Select(node => new SavedNodeReference(node)).ToList();
        savedVehicles = train.Vehicles.Select(vehicle => new Vehicle.SavedVehicle(vehicle)).ToList();
        schedule = new ScheduledTrain.SavedScheduledTrainReference(train.Schedule);
        ReportingNumber = train.Schedule.ReportingNumber;
        adHoc = train.AdHoc;
        operationMode = train.OperationMode;
        allVisitsOnTime = train.AllVisitsOnTime;

        original = train;
      }

      /// <summary>
      /// Restores the train's fields into a new Train instance. Returns null when the schedule
      /// reference no longer resolves, and the caller then drops the train. Nodes that cannot be
      /// found are logged and stay in OccupiedNodes as null entries.
      /// </summary>
      [CanBeNull]
      public Train.Train Load(BoardTrain boardTrain)
      {
        Train.Train train = ScriptableObject.CreateInstance<Train.Train>();

        train.Uuid = uuid;
        train.HeadsTowards = (Point) headsTo.GetNode();
        train.HeadPosition = headPosition;

        train.TargetSpeed = targetSpeed;
        train.StopReasons = new HashSet<StopReason>(stopReasons);
        train.CurrentStopIndex = currentStopIndex;
        train.Stops = stops.Select(stop => stop.Load()).ToList();
        train.CurrentSpeed = currentSpeed;
        train.Schedule = schedule.Load();

        if (train.Schedule == null)
        {
          return null;
        }

        train.Vehicles = savedVehicles.Select(vehicle => vehicle.Load()).ToList();
        train.BoardTrain = boardTrain;
        train.AdHoc = adHoc;
        train.OperationMode = operationMode;
        train.AllVisitsOnTime = allVisitsOnTime;
        boardTrain.Train = train;

        train.OccupiedNodes = occupiedNodes.Select(savedNode =>
        {
          Node node = savedNode.GetNode();
          if (node == null)
          {
            Debug.LogWarning("Not found node: " + savedNode.Name);
          }

          return node;
        }).ToList();

        return train;
      }
    }
  }
}
