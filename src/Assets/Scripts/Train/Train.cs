/*
 * Simulates one train as a ScriptableObject: its position on the railroad graph, its speed and its
 * record of station visits against its schedule. InitTrain must run first; it places the train on
 * a track, fills the schedule, stop set, visit list and vehicles, and links the BoardTrain. After
 * that, each call to Move re-evaluates a set of stop reasons from the nodes ahead and steps
 * CurrentSpeed toward the lowest applicable limit. Station helpers compare the recorded Stops with
 * Schedule.Visits station by station. Direction changes, shunting toggles and serialization
 * callbacks all work on the same shared occupied-node list and stop-reason set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Board;
using Game.Schedule;
using Game.Railroad;
using UnityEngine;

namespace Game.Train
{
    public class Train : ScriptableObject, ISerializationCallbackReceiver
    {
        // Serializable
        // -----------------------------------------------------------
        public string Uuid;
        /// <summary>
        /// Set once by InitTrain; a second InitTrain call throws while this is non-null.
        /// </summary>
        public ScheduledTrain Schedule;
        /// <summary>
        /// Distance of the train's front into the head node, which is the first entry of
        /// occupiedNodes.
        /// </summary>
        public float HeadPosition = 0;
        public List<Vehicle> Vehicles;
        /// <summary>
        /// Every active reason forces the target speed to 0 in ComputeTargetSpeed. A HashSet cannot
        /// be serialized here, so it is mirrored into StopReasonsSerialized around serialization.
        /// </summary>
        [NonSerialized] public HashSet<StopReason> StopReasons;
        public List<StopReason> StopReasonsSerialized;
        /// <summary>
        /// End point of the head connection that the train is moving toward; BacksFrom and
        /// Direction are derived from it.
        /// </summary>
        public Point HeadsTowards;

        /// <summary>
        /// Visits actually made, in order, and matched against Schedule.Visits per station by
        /// index.
        /// </summary>
        public List<StationVisit> Stops;
        public float CurrentSpeed;
        /// <summary>
        /// Used as the deceleration rate in BrakingDistance and as the change in speed per unit of
        /// TimeDelta in Move.
        /// </summary>
        private const float MaxAcceleration = 1f;
        // -----------------------------------------------------------

        public BoardTrain BoardTrain;

        public bool AdHoc;
        public OperationMode OperationMode;
        public bool Disposed;

        [NonSerialized]
        public float LastMessageTime;

        // Internal
        public List<Node> occupiedNodes = new List<Node> { };

        [SerializeField]
        public int CurrentStopIndex;

        /// <summary>
        /// For example, 4 vehicles give 4 × TrainMetrics.PieceLength.
        /// </summary>
        public float Length => Vehicles.Count * TrainMetrics.PieceLength;

        public float TargetSpeed
        {
            get;
            set;
        }

        public bool AllVisitsOnTime //Used to track if train should be viable for payout boni
        {
            get;
            set;
        }

        public float MaxSpeed => Schedule.MaxSpeed;
        /// <summary>
        /// Reversal is deferred through StopReason.Reversing until the speed falls below this
        /// threshold.
        /// </summary>
        private bool SpeedsAllowingReversing => CurrentSpeed < 0.05f;

        public List<Node> OccupiedNodes
        {
            get => occupiedNodes;
            // Compares the new list with the old one, so callers must assign a new list instead of
            // editing the current one in place. Nodes only in the new list receive the train
            // before nodes only in the old list release it.
            set
            {
                List<Node> oldOccupiedNodes = occupiedNodes;
                occupiedNodes = value;

                foreach (Node node in value.Where(node => !oldOccupiedNodes.Contains(node)))
                {
                    node.ReceiveTrain(this);
                }

                foreach (Node node in oldOccupiedNodes.Where(node => !value.Contains(node)))
                {
                    node.ReleaseTrain(this);
                }
            }
        }
        public Node Head => occupiedNodes?.First() as Connection;
        public Node Tail => occupiedNodes?.Last() as Connection;

        /// <summary>
        /// Head position that leaves the train centred on a single track. For example, a 100-long
        /// track and a 40-long train give (100 + 40) / 2 = 70, so the tail sits at 30 and 30 is
        /// free at each end. If the train spans several nodes or is longer than the track, the head
        /// goes to the track's end instead.
        /// </summary>
        private float CenteredStopHeadPosition
        {
            get
            {
                if (Head != Tail)
                {
                    return Head.Length;
                }
                else if (Length > Head.Length)
                {
                    return Head.Length;
                }
                else
                {
                    var endOfTrack = Head.Length;
                    var trainLength = Length;
                    var initialHeadPosition = (endOfTrack + trainLength) / 2;

                    return initialHeadPosition;
                }
            }
        }

        /// <summary>
        /// The end of the first occupied connection opposite HeadsTowards, so Direction is the
        /// heading when leaving from that point.
        /// </summary>
        public Point BacksFrom => occupiedNodes.OfType<Connection>().First().OppositePoint(HeadsTowards);
        public RailroadDirection Direction => occupiedNodes.OfType<Connection>().First().HeadingFrom(BacksFrom);

        public void InitTrain(ScheduledTrain schedule, Track track, BoardTrain boardTrain) {
            Uuid = System.Guid.NewGuid().ToString();
            if (Schedule != null)
                throw new Exception("Train already initialized.");

            OccupiedNodes = new List<Node> { track };
            Schedule = schedule;
            StopReasons = new HashSet<StopReason>();

            var firstVisit = Schedule.Visits.First();

            if (firstVisit.Direction == null) {
                throw new Exception("Invalid configuration - first stop does not contain Direction");
            }

            // Single requires exactly one end point whose heading is opposite to the first visit's
            // direction, otherwise it throws.
            HeadsTowards = track.EndPoints.Single(point => track.HeadingFrom(point) == firstVisit.Direction?.Opposite());
            Stops = new List<StationVisit>();
            BoardTrain = boardTrain;
            boardTrain.Train = this;

            Vehicles = Vehicle.DeepCopy(schedule.Vehicles);

            if (track.IsSinkTrack)
            {
                // On a sink track HeadPosition stays 0 and the train enters at a speed from which
                // it can brake to a halt before the centred position minus the safety margin. With
                // MaxAcceleration 1, v = sqrt(2d); if that remaining distance is 50, the speed is
                // 10, which is then capped by MaxSpeed.
                var initialHeadPosition = CenteredStopHeadPosition; // v = max(sqrt(2*(h-d))): sqrt(2 * (h -d)) = sqrt(2hd-2ad) = v => 2gh-2gd = v²g => max speed from current position given foot wagon is at d
                CurrentSpeed = (float) Math.Sqrt(2 * (initialHeadPosition - TrainMetrics.SafetyMargin));
                CurrentSpeed = Math.Min(CurrentSpeed, MaxSpeed);
            }
            else
            {
                HeadPosition = CenteredStopHeadPosition; //To avoid breaking alignment of 3D-train and Line/3D Station, this has to be on both tracks, may be solver in 3D part.
                BoardTrain.Refresh();
            }

            AllVisitsOnTime = true;
        }

        /// <summary>
        /// Returns the next unvisited scheduled visit at the node's station, or null. For example,
        /// with schedule A, B, A and Stops [A, B], a track at A gives 2 scheduled and 1 visited, so
        /// the second A visit is returned.
        /// </summary>
        private StationVisit ScheduledUnvisited(Node node) {
            if (!(node is Track track) || track.Station == null)
                return null;

            var station = track.Station;
            var scheduledCount = Schedule.Visits.Count(stop => stop.Station == station);
            var visitedCount = Stops.Count(stop => stop.Station == station);

            if (visitedCount >= scheduledCount)
                return null;

            if (Stops.Any() && Stops.Last().Station == station) {
                // A train shouldn't be able to stop at a station on two consecutive track. If it did, the
                // visit could mess up if the second visit is scheduled with a direction, because that's
                // contained in the exit node instead of in StationVisit.
                return null;
            }

            return Schedule.Visits.Where(stop => object.Equals(stop.Station, station)).Skip(visitedCount).FirstOrDefault();
        }

        /// <summary>
        /// True only for a prototype schedule whose contract stops at every station, on a station
        /// track that appears neither in the schedule nor in Stops.
        /// </summary>
        public bool ImplicitUnvisited(Node node) {
            if (Schedule?.Contract == null)
                return false;
            if (!Schedule.IsPrototype)
                return false;
            if (!Schedule.Contract.StopsAtEveryStation)
                return false;

            if (!(node is Track track) || track.Station == null)
                return false;

            var station = track.Station;

            return Schedule.Visits.All(visit => visit.Station != station)
                && Stops.All(visit => visit.Station != station);
        }

        /// <summary>
        /// Unlike StationTrackToVisit, a scheduled visit marked NonStop is counted as visited but
        /// is not stopped at.
        /// </summary>
        private bool StationTrackToStopAt(Node node) {
            if (ImplicitUnvisited(node)) {
                return true;
            }

            var scheduled = ScheduledUnvisited(node);

            if (scheduled == null)
                return false;

            return !scheduled.NonStop;
        }

        public bool StationTrackToVisit(Node node) {
            if (ImplicitUnvisited(node)) {
                return true;
            }

            var scheduled = ScheduledUnvisited(node);

            return !(scheduled == null);
        }

        /// <summary>
        /// Distance needed to brake from the current speed to a halt; Move and ComputeTargetSpeed
        /// add TrainMetrics.SafetyMargin to it.
        /// </summary>
        public float NecessaryLookahead
        {
            get
            {
                return BrakingDistance(CurrentSpeed, 0);
            }
        }

        /// <summary>
        /// Distance to slow from speed1 to speed2 at MaxAcceleration, found as the difference of
        /// v²/2a. For example, 10 to 0 gives 50, and 10 to 4 gives 50 − 8 = 42. Accelerating or
        /// holding speed needs no distance.
        /// </summary>
        private static float BrakingDistance(float speed1, float speed2)
        {
            if (speed2 >= speed1)
            {
                return 0f;
            }
            
            var distance1 = speed1 * speed1 / MaxAcceleration / 2; // distance1 computed as: x = (v2^2-v1^2)/2.0/a // given a negative
            var distance2 = speed2 * speed2 / MaxAcceleration / 2; // distance2 computed as: x = (v2^2-v1^2)/2.0/a // given a negative
            
            return distance1 - distance2;
        }

        public List<Node> NodesAhead(float distance)
        {
            return SegmentsAhead(distance).Select(segment => segment.Node).ToList();
        }

        /// <summary>
        /// A train that is in a sink gets a single zero-length segment, so nothing further ahead is
        /// considered.
        /// </summary>
        public List<Node.Segment> SegmentsAhead(float distance)
        {
            // Sink case.
            if (OccupiedNodes.FirstOrDefault() is Sink)
            {
                return new List<Node.Segment> { new Node.Segment(OccupiedNodes.First(), 0, 0) };
            }

            return Head.SegmentsAhead(HeadPosition, distance, HeadsTowards);
        }

        public StationVisit LastStation => Stops.Count == 0 ? null : Stops[Stops.Count - 1];

        /// <summary>
        /// True when a non-ad-hoc train whose schedule keeps it at the terminus has departed from
        /// its last recorded stop and that stop is the terminus.
        /// </summary>
        public bool WaitingForReuse
        {
            get
            {
                return !AdHoc
                    && Schedule.KeepAtTerminus
                    && Stops.Any()
                    && Stops.Last().Terminus
                    && Stops.Last().Departed;
            }
        }

        public bool InSink => OccupiedNodes.First() is Sink && OccupiedNodes.Count == 1;

        /// <summary>
        /// Removes, for each recorded stop, the first remaining scheduled visit at the same
        /// station, then returns the first visit left. Schedule A, B, C with Stops [A] returns B. A
        /// stop at an unscheduled station removes nothing.
        /// </summary>
        public StationVisit NextStation()
        {
            if (Schedule == null)
            {
                return null;
            }

            var remainingVisits = new List<StationVisit>(Schedule.Visits);

            foreach (var doneVisits in Stops)
            {
                StationVisit stopping = remainingVisits.FirstOrDefault(scheduledVisit => scheduledVisit.Station == doneVisits.Station);
                remainingVisits.Remove(stopping);
            }

            return remainingVisits.FirstOrDefault();
        }

        /// <summary>
        /// Pairs the n-th scheduled visit at a station with the n-th recorded stop at that station,
        /// and returns null if that stop has not been made yet.
        /// </summary>
        public StationVisit RealVisitForScheduledVisit(StationVisit scheduledVisit)
        {
            if (!Stops.Any())
            {
                return null;
            }

            List<StationVisit> scheduledVisits = Schedule.Visits.Where(visit => visit.Station.Equals(scheduledVisit.Station))
                .ToList();
            List<StationVisit> realVisits = Stops.Where(visit => visit.Station.Equals(scheduledVisit.Station))
                .ToList();
            var i = scheduledVisits.IndexOf(scheduledVisit);
            
            if(realVisits.Count <= i)
            {
                return null;
            }
            else
            {
                return realVisits[i];
            }
        }

        /// <summary>
        /// If the last stop is the train's third at its station, this returns the third scheduled
        /// visit at that station, or null when the schedule has fewer.
        /// </summary>
        public StationVisit LastStationBySchedule()
        {
            if (!Stops.Any())
            {
                return null;
            }

            var currentVisit = Stops.Last();
            var currentStopIndex = Stops.Count(visit => visit.Station.Equals(currentVisit.Station));
            return Schedule.Visits.Where(visit => visit.Station.Equals(currentVisit.Station))
                .Skip(currentStopIndex - 1)
                .FirstOrDefault();
        }

        public void AddVisit(StationVisit stationVisit) {
            Stops.Add(stationVisit);
            CurrentStopIndex++;           
        }

        /// <summary>
        /// Called once per tick. It performs a deferred reversal, refreshes each stop reason from
        /// the lookahead, then moves CurrentSpeed one step toward TargetSpeed. Reversal runs first
        /// so that the lookahead is taken in the new direction.
        /// </summary>
        public void Move()
        {
            if (StopReasons.Contains(StopReason.Reversing) && SpeedsAllowingReversing)
            {
                ChangeDirectionInternal();
                StopReasons.Remove(StopReason.Reversing);
            }

            var nodesAhead = NodesAhead(NecessaryLookahead + TrainMetrics.SafetyMargin);

            var trackEndAhead =  nodesAhead.Any(node => node is TrackEnd);
            if (trackEndAhead && !StopReasons.Contains(StopReason.TrackEnd)) {
                StopReasons.Add(StopReason.TrackEnd);
            }
            if (!trackEndAhead && StopReasons.Contains(StopReason.TrackEnd)) {
                StopReasons.Remove(StopReason.TrackEnd);
            }

            // Index 0 has no preceding node. A semaphore only counts when the node before it in
            // the lookahead is its ActingFrom side and it is not allocated.
            var semaphoreAhead = nodesAhead.Where((node, i) =>
            {
                if (i == 0) return false;
                if (!(node is Semaphore semaphore)) return false;
                if (semaphore == null) return false;

                return semaphore.ActingFrom == nodesAhead[i - 1] && semaphore.AllocationState != Node.State.Allocated;
            }).Any();
            
            if (semaphoreAhead && !StopReasons.Contains(StopReason.Semaphore)) {
                StopReasons.Add(StopReason.Semaphore);
            }
            if (!semaphoreAhead && StopReasons.Contains(StopReason.Semaphore)) {
                StopReasons.Remove(StopReason.Semaphore);
            }

            // Auto-block stopping is only checked while the head is on an AutoBlock, so the reason
            // is left unchanged once the head is elsewhere.
            if (Head is AutoBlock autoBlock)
            {
                var shallStop = autoBlock.ShallStop(HeadPosition, NecessaryLookahead + TrainMetrics.SafetyMargin, Direction);
                if (shallStop && !StopReasons.Contains(StopReason.AutoBlock)) {
                    StopReasons.Add(StopReason.AutoBlock);
                }
                if (!shallStop && StopReasons.Contains(StopReason.AutoBlock)) {
                    StopReasons.Remove(StopReason.AutoBlock);
                }
            }

            var shouldStopInStation = ShallStopInStation();
            if (shouldStopInStation) {
                if (!StopReasons.Contains(StopReason.Station))
                {
                    StopReasons.Add(StopReason.Station);
                }
            } else if (StopReasons.Contains(StopReason.Station)) {
                // Once set, the station reason is kept while the head is on a station track in
                // regular mode; here it is cleared only off station tracks or when shunting.
                if ((Head is Track track && track.Station == null) || OperationMode == OperationMode.Shunting) {
                    StopReasons.Remove(StopReason.Station);
                }
            }

            var stopMode = ShallStopBesideTrain();
            switch (stopMode)
            {
                case Shunting.StopMode.NONE:
                    StopReasons.Remove(StopReason.Train);
                    break;
                case Shunting.StopMode.BRAKING:
                    StopReasons.Add(StopReason.Train);
                    break;
                // A collision stops the train at once instead of braking it.
                case Shunting.StopMode.COLISION:
                    StopReasons.Add(StopReason.Train);
                    CurrentSpeed = 0;
                    break;
            }


            TargetSpeed = ComputeTargetSpeed();
            var oldSpeed = CurrentSpeed;
            if (CurrentSpeed < TargetSpeed)
            {
                // For example, speed 5, TimeDelta 0.5 and target 10 give 5.5; the clamp keeps the
                // speed from passing the target.
                CurrentSpeed = Math.Min(CurrentSpeed + GameController.Current.TimeController.TimeDelta * MaxAcceleration, TargetSpeed);
            }
            if (CurrentSpeed > TargetSpeed)
            {
                CurrentSpeed = Math.Max(CurrentSpeed - GameController.Current.TimeController.TimeDelta * MaxAcceleration, TargetSpeed);
            }

            //If a train stops because it is waiting for a semaphore, report that to the 3D train
            if (Math.Abs(CurrentSpeed) < 0.01 && oldSpeed > 0 && StopReasons.Contains(StopReason.Semaphore))
            {
                EventManager.TriggerEvent("trainStoppedAtSemaphore", this);
            }
        }

        /// <summary>
        /// Takes the minimum of all applicable limits: each occupied node's MaxSpeed, the limit for
        /// a lead vehicle without a control post, the shunting limit, the schedule's maximum and
        /// limits ahead.
        /// </summary>
        private float ComputeTargetSpeed() {
            // Train without locomotive cannot move.
            if (!Vehicles.OfType<Locomotive>().Any()) {
                return 0;
            }

            if (StopReasons.Any()) {
                return 0;
            }

            var speeds = new HashSet<float>(OccupiedNodes.Select(node => node.MaxSpeed));
            if (!Vehicles.First().HasControlPost)
            { 
                speeds.Add(8.33f);
            } 

            if (OperationMode == OperationMode.Shunting)
            {
                speeds.Add(Shunting.MaxSpeed);
            }

            speeds.Add(MaxSpeed);

            var lookahead = NecessaryLookahead + TrainMetrics.SafetyMargin;
            var farSegements = SegmentsAhead(lookahead);
            float traveled = 0; 
            // A segment's limit applies once braking down to it needs more distance than lies
            // before that segment. At speed 10, a limit of 4 starting 30 ahead needs 42 > 30, so 4
            // is added. At 60 ahead it is ignored for now.
            foreach (var segment in farSegements)
            {
                var maxSegmentSpeed = segment.Node.MaxSpeed;
                if (segment.Node is Connection { AllocationState: Node.State.Shunting } connection)
                { 
                    maxSegmentSpeed = Math.Min(maxSegmentSpeed, Shunting.MaxSpeed);
                }
                if (BrakingDistance(CurrentSpeed, maxSegmentSpeed) > traveled)
                {
                    speeds.Add(maxSegmentSpeed);
                }
                traveled += segment.Length;
            }

            return speeds.Min();
        }

        /// <summary>
        /// Copies the stop-reason set into a list before serialization; OnAfterDeserialize rebuilds
        /// the set from that list.
        /// </summary>
        public void OnBeforeSerialize() {
            StopReasonsSerialized = new List<StopReason>(StopReasons.ToList());
        }

        public void OnAfterDeserialize() {
            StopReasons = new HashSet<StopReason>(StopReasonsSerialized);
        }

        /// <summary>
        /// Only a head track that is being shunted, and that has a Shunting object, decides whether
        /// the train must brake or halt beside another train.
        /// </summary>
        private Shunting.StopMode ShallStopBesideTrain() {
            if (!(Head is Track))
            {
                return Shunting.StopMode.NONE;
            }

            if (Head.AllocationState != Node.State.Shunting || (Head as Track).Shunting == null)
            {
                return Shunting.StopMode.NONE;
            } 
            
            return (Head as Track).Shunting.ShallStopBesideTrain(this);
        }

        /// <summary>
        /// Checks each station track within braking distance that the train should stop at. The
        /// target head position is the lower of the safety-margin point before the track's end and
        /// the centred position.
        /// </summary>
        private bool ShallStopInStation() {
            if (OperationMode == OperationMode.Shunting) {
                return false;
            }


            var shallStop = NodesAhead(NecessaryLookahead + TrainMetrics.SafetyMargin).OfType<Track>()
                .Any(track => {
                    if (track == null || !StationTrackToStopAt(track)) {
                        return false;
                    }

                    // Assuming train with constanet speed.
                    var trackLength = track.BoardTrack.Length;
                    var idealHeadPosition = trackLength - TrainMetrics.SafetyMargin;
                    var maximalHeadPostion = Math.Min(idealHeadPosition,
                        (trackLength + Length) / 2); // We don't want to decelerate the front of a train

                    // On the head track, braking starts once the point where the train would come
                    // to a halt reaches the target position.
                    if (Head == track)
                    {
                        return HeadPosition + NecessaryLookahead >= maximalHeadPostion;
                    }
                    else
                    {
                        var overkill = NecessaryLookahead - maximalHeadPostion;
                        return NodesAhead(overkill).Contains(track);
                    }
                });

            return shallStop;
        }

        /// <summary>
        /// Reverses at once when slow enough. Otherwise it adds StopReason.Reversing, which brings
        /// the train to a halt, and Move performs the reversal once the speed drops below the
        /// threshold.
        /// </summary>
        public void ChangeDirection()
        {
            if (!CanChangeDirection())
            {
                return;
            }

            if (!SpeedsAllowingReversing)
            {
                StopReasons.Add(StopReason.Reversing);
            }
            else
            {
                ChangeDirectionInternal();
            }
        }

        /// <summary>
        /// Converts HeadPosition so that the old tail becomes the new head. On one node 100 long
        /// with a train 40 long, a head at 90 puts the tail at 50, so the new head is 40 + 100 − 90
        /// = 50 from the opposite end. Across nodes, the part on the old tail node, Length minus
        /// the inner nodes minus HeadPosition, becomes the new head position.
        /// </summary>
        private void ChangeDirectionInternal()
        {
            if (OccupiedNodes.Count == 1)
            {
                HeadPosition = Length + Head.Length - HeadPosition;
            }
            else
            {
                var pieceLength = OccupiedNodes.Where((node, i) => i != 0 && i != OccupiedNodes.Count - 1).Sum(track => track.Length);
                HeadPosition = Length - pieceLength - HeadPosition;
            }

            // Train now goes in the opposite direction, so reverse OccupiedTracks from tail to head.
            occupiedNodes.Reverse();

            // Reset HeadsTowards
            if(Head is Connection) {
                // With several nodes, the first Point in the reversed list is the joint behind the
                // new head connection, and the head moves toward the connection's other end.
                var connection = OccupiedNodes.OfType<Connection>().First();
                if (occupiedNodes.Count == 1)
                {
                    HeadsTowards = connection.OppositePoint(HeadsTowards);
                }
                else
                {
                    var point = OccupiedNodes.OfType<Point>().First();
                    HeadsTowards = connection.OppositePoint(point);
                }
            }
            else if(Head is Sink) {
                HeadsTowards = (Sink) Head;
            }
            else
            {
                throw new NotSupportedException("Unsupported head node type.");
            }

            // Vehicle order is reversed too, so Vehicles.First() stays the front vehicle, which is
            // what the control-post check in ComputeTargetSpeed looks at.
            Vehicles.Reverse();
            BoardTrain.Refresh();
        }

        [DebugMethod]
        public void ChangeDirectionDebug()
        {
            ChangeDirectionInternal();
        }

        /// <summary>
        /// Refused while the head auto-block holds more than one train. In shunting mode it is
        /// allowed at any speed, since ChangeDirection then defers the reversal.
        /// </summary>
        public bool CanChangeDirection()
        {
            if (Head is AutoBlock autoBlock && autoBlock.Trains.Count > 1)
            {
                return false;
            }

            return OperationMode == OperationMode.Shunting || SpeedsAllowingReversing;
        }

        /// <summary>
        /// Allowed only for a halted train of at least two vehicles, lying on a single node that is
        /// not an auto-block, with a locomotive at either end.
        /// </summary>
        public bool CanDetachLocomotive()
        {
            if (CurrentSpeed > 0)
            {
                return false;
            }

            if (Vehicles.Count < 2)
            {
                return false;
            }

            if (Head != Tail)
            {
                return false;
            }

            if (Head is AutoBlock)
            {
                return false;
            }

            if (Vehicles.First() is Locomotive || Vehicles.Last() is Locomotive)
            {
                return true;
            }

            return false;
        }

        public bool CanToggleShunting() {
            if (CurrentSpeed > 0) {
                return false;
            }

            if (OccupiedNodes.Count != 1) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Leaving regular mode during an unfinished stop asks for confirmation first. Only the
        /// confirm callback discards that stop record, switches to shunting and recolours the board
        /// train; cancel changes nothing.
        /// </summary>
        public void ToggleShunting()
        {
            if (!CanToggleShunting()) {
                return;
            }

            if (OperationMode == OperationMode.Regular) {
                if (Stops.Any() && !Stops.Last().Departed) {
                    GameController.Current.ModalDialog.ShowModalDialog("Ongoing Stop!", "Scheduled stop is ongoing. Stop record will be discarded and train will have to stop again at this station!", "OK, shunt anyway", () =>
                    {
                        Stops.Remove(Stops.Last());
                        OperationMode = OperationMode.Shunting;
                        BoardTrain.ForceColorChange();
                    }, "Cancel", () =>
                    {

                    }, false);
                    return;
                }
                else {
                    OperationMode = OperationMode.Shunting;
                }
            }
            else {
                OperationMode = OperationMode.Regular;
                // A train returning to regular mode while held by a semaphore with a station stop
                // ahead is reversed. Because toggling requires a halted train, the reversal
                // happens at once, before the small starting speed is set.
                if (StopReasons.Contains(StopReason.Semaphore) && ShallStopInStation())
                {
                    ChangeDirection();
                    CurrentSpeed = 0.1f; //Start slow on reversing               
                }
            }

            BoardTrain.ForceColorChange();
        }

        public override string ToString()
        {
            return "Train#" + Schedule.ReportingNumber + ":" + Uuid;
        }

        /// <summary>
        /// Saves a train by Uuid together with its on-time flag. Load looks the train up in the
        /// controller and restores the flag, or logs a warning and returns null when the Uuid is
        /// unknown.
        /// </summary>
        [Serializable]
        public class SavedTrainReference
        {
            private readonly string uuid;
            private readonly bool allVisitsOnTime;

            public SavedTrainReference(Train train)
            {
                uuid = train.Uuid;
                allVisitsOnTime = train.AllVisitsOnTime;
            }

            public Train Load(TrainController trainController)
            {
                var train = trainController.GetTrainByUuid(uuid);

                if (train == null)
                {
                    Debug.LogWarning($"Train {uuid} not found in train controller.");
                }
                else
                {
                    train.AllVisitsOnTime = allVisitsOnTime;
                }
                return train;
            }
        }
    }
}
