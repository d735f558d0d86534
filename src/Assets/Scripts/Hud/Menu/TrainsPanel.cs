/*
 * Fills three on-screen train lists from live queries over the train controller: trains held at a
 * semaphore, scheduled trains waiting to enter the map, and trains that have just reached their
 * first scheduled station. Awake hands each list a lambda rather than a result, so every time a
 * list calls its getter the query runs again against the current trains. Each match is wrapped in
 * a small adapter exposing the fields and click actions the list items need. A click opens the
 * detail panel, and a double click also moves the camera to the train or station.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Hud.Menu
{
	public class TrainsPanel : MonoBehaviour
	{
		public TrainController TrainController;
		public CameraController CameraController;
		public DetailPanel DetailPanel;

		public TrainList AtSemaphoreList;
		public TrainList WaitingToEnterList;
		public TrainList JustArrivedList;

		private void Awake()
		{
			// Each getter is a lambda, so the list sees the state at the moment it calls it, not a
			// snapshot taken in Awake.
			AtSemaphoreList.ItemGetter  = () => AtSemaphore;
			WaitingToEnterList.ItemGetter = () => WaitingToEnter;
			JustArrivedList.ItemGetter = () => JustArrived;
		}

		private IEnumerable<TrainsPanelItem.DisplayableItem> AtSemaphore
		{
			// The NextStation() check matters because Destination reads
			// NextStation().Station.Name.
			get { return TrainController.Trains.Where(train => train.StopReasons.Contains(StopReason.Semaphore) && train.NextStation() != null && !train.AdHoc).Select(train => new DisplayableTrain(train, this)); }
		}

		private IEnumerable<TrainsPanelItem.DisplayableItem> WaitingToEnter
		{
			// One entry per first station: three trains waiting at A and one at B give two items,
			// each showing the first train of its group.
			get { return TrainController.WaitingToEnter.GroupBy(train => train.FirstStation).Select(trains => new DisplayableScheduledTrain(trains.First(), this)); }
		}

		private IEnumerable<TrainsPanelItem.DisplayableItem> JustArrived
		{
			// The `is Track` test runs before the cast, so the cast is only reached for track
			// heads; a train qualifies when it has no stops recorded yet or its first stop has not
			// departed.
			get { return TrainController.Trains.Where(train => train.Schedule.Visits.Any() && train.Head is Track && ((Track) train.Head).Station == train.Schedule.Visits.First().Station && (train.Stops.FirstOrDefault() == null || train.Stops.First().Departed == false)).Select(train => new DisplayableTrain(train, this)); }
		}

		/// <summary>
		/// Every property reads the wrapped train on each access, so values stay current between
		/// refreshes.
		/// </summary>
		private class DisplayableTrain : TrainsPanelItem.DisplayableItem
		{
			private readonly Train.Train train;
			private readonly TrainsPanel panel;

			public DisplayableTrain(Train.Train train, TrainsPanel panel)
			{
				this.train = train;
				this.panel = panel;
			}

			public string Id { get { return train.Uuid; } }
			public string ReportingNumber { get { return train.Schedule.ReportingNumber; } }
			public string Destination { get { return train.NextStation().Station.Name; } }

			public double? CurrentSpeed { get { return train.CurrentSpeed; } }
			public Action OnClick { get { return () => panel.DetailPanel.ShowTrain(train); } }

			public Action OnDoubleClick
			{
				get { return () =>
				{
					OnClick();
					panel.CameraController.FocusCameraToObjects(train.OccupiedNodes);
				}; }
			}
		}

		/// <summary>
		/// The train is not on the map yet, so it has no speed and its clicks target its first
		/// station.
		/// </summary>
		private class DisplayableScheduledTrain : TrainsPanelItem.DisplayableItem
		{
			private readonly Schedule.ScheduledTrain scheduledTrain;
			private readonly TrainsPanel panel;

			public DisplayableScheduledTrain(Schedule.ScheduledTrain scheduledTrain, TrainsPanel panel)
			{
				this.scheduledTrain = scheduledTrain;
				this.panel = panel;
			}

			public string Id { get { return scheduledTrain.Uuid; } }
			public string ReportingNumber { get { return scheduledTrain.ReportingNumber; } }
			public string Destination { get { return scheduledTrain.FirstStation.Name; } }

			public double? CurrentSpeed { get { return null; } }
			public Action OnClick { get { return () => panel.DetailPanel.ShowStation(scheduledTrain.FirstStation); } }

			public Action OnDoubleClick
			{
				get { return () =>
				{
					OnClick();
					// OfType<Node>() keeps only the track values that are Nodes for the camera to
					// frame.
					panel.CameraController.FocusCameraToObjects(scheduledTrain.FirstStation.Tracks.Values.OfType<Node>().ToList());
				}; }
			}
		}
	}
}
