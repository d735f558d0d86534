/*
 * Parses a level text resource into a grid of board characters, a set of station definitions and a
 * station topology graph. The text has up to three parts, separated by lines starting with +++:
 * grid rows, then station lines, then connection lines. Grid rows are stored bottom-up and padded
 * to the widest row. CharAt reads that grid and returns a space for positions outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using Game.Contract;
using Game.Railroad;
using Game.Topology;

namespace Game
{
	public class LevelData
	{
		/// <summary>
		/// Row 0 is the last grid line of the file; every row has MaxColumns entries, and unfilled
		/// places hold the default char '\0'.
		/// </summary>
		public readonly char[][] Level;

		public readonly Dictionary<char, StationBuilder> StationMap;

		public readonly TopologyGraph<char, char> StationsTopology;

		public readonly int LevelRows;

		public readonly int MaxColumns;

		private LevelData(char[][] level, Dictionary<char, StationBuilder> stationMap, TopologyGraph<char, char> stationsTopology, int levelRows, int maxColumns)
		{
			Level = level;
			StationMap = stationMap;
			StationsTopology = stationsTopology;
			LevelRows = levelRows;
			MaxColumns = maxColumns;
		}

		public static LevelData LoadLevelResource(string levelName)
		{
			Debug.Log("Loading level: " + levelName);
			TextAsset textAsset = Resources.Load<TextAsset>(levelName);
			if (textAsset == null)
			{
				throw new Exception("LevelInstance data not found.");
			}
			string[] lines = textAsset.text.Split('\n');
			int lineCount = lines.Length;
			char[][] rows = new char[lineCount][];
			int maxColumns = 0;
			Dictionary<char, StationBuilder> stations = new Dictionary<char, StationBuilder>();
			// inStations turns on at the first +++ line and inTopology at any later one, so the
			// three sections must appear in this order.
			bool inStations = false;
			bool inTopology = false;
			TopologyGraph<char, char> topology = new TopologyGraph<char, char>();
			int rowCount = 0;
			for (int i = 0; i < lineCount; i++)
			{
				if (lines[i].StartsWith("+++") && !inStations)
				{
					inStations = true;
					continue;
				}
				if (lines[i].StartsWith("+++") && inStations)
				{
					inTopology = true;
					continue;
				}
				if (!inStations)
				{
					rowCount = i;
					rows[i] = lines[i].ToCharArray();
					if (rows[i].Length > maxColumns)
					{
						maxColumns = rows[i].Length;
					}
					continue;
				}
				if (!inTopology)
				{
					// A station line has two parts (key = name) or four (key = name | border yard
					// | four weights), as in "K = Town | X Y | 1 2 3 4"; any other count skips the
					// line.
					string[] stationParts = lines[i].Split('=', '|');
					if (stationParts.Length != 2 && stationParts.Length != 4)
					{
						continue;
					}
					StationBuilder stationBuilder = StationBuilder.Create(stationParts[1].TrimFull(), Convert.ToChar(stationParts[0].TrimFull()));
					if (stationParts.Length == 4)
					{
						// The border part needs exactly two space-separated tokens and the weights
						// part exactly four; otherwise the whole station is dropped.
						string[] borderParts = Regex.Split(stationParts[2].TrimFull(), " +");
						if (borderParts.Length != 2)
						{
							continue;
						}
						char coachYard = Convert.ToChar(borderParts[1].TrimFull());
						// The coach yard reference is set only if that key was defined on an
						// earlier station line.
						if (stations.ContainsKey(coachYard))
						{
							stationBuilder.ClosestCoachYardRef = coachYard;
						}
						string[] weights = Regex.Split(stationParts[3].TrimFull(), " +");
						if (weights.Length != 4)
						{
							continue;
						}
						// Weights are applied in the order FREIGHT, IC, REG, COMMUTER.
						stationBuilder.BeingBorder(borderParts[0]).AddWeight(TrainType.FREIGHT, weights[0]).AddWeight(TrainType.IC, weights[1]).AddWeight(TrainType.REG, weights[2]).AddWeight(TrainType.COMMUTER, weights[3]);
					}
					// Dictionary.Add throws on a duplicate station key.
					stations.Add(Convert.ToChar(stationParts[0].TrimFull()), stationBuilder);
					continue;
				}
				// A connection line holds from, to, distance, direction and an optional comma list
				// of signal names, each cut to its first character. For example, "A B 12 E x,y"
				// links A to B with distance 12, direction E and signals x and y. Blank lines are
				// skipped, other token counts log a warning, and a non-numeric distance makes
				// int.Parse throw.
				string[] connectionParts = Regex.Split(lines[i].TrimFull(), " +");
				if (connectionParts.Length <= 1)
				{
					continue;
				}
				if (connectionParts.Length != 5 && connectionParts.Length != 4)
				{
					Debug.LogWarning("Cannot parse distance matrix from: " + string.Join(", ", connectionParts));
					continue;
				}
				char from = connectionParts[0][0];
				char to = connectionParts[1][0];
				int distance = int.Parse(connectionParts[2]);
				char direction = connectionParts[3][0];
				string[] jumpSignalNames = ((connectionParts.Length != 5) ? new string[0] : connectionParts[4].Split(','));
				List<char> jumpSignals = jumpSignalNames.Select((string s) => s[0]).ToList();
				topology.CreateNodeIfAbsent(from);
				topology.CreateNodeIfAbsent(to);
				// 'S' passes East then West to AddConnection, 'E' passes East twice and 'W' West
				// twice; any other letter adds both nodes but no connection.
				switch (direction)
				{
				case 'S':
					topology.NodesIdx[from].AddConnection(topology.NodesIdx[to], RailroadDirection.East, RailroadDirection.West, distance, jumpSignals);
					break;
				case 'E':
					topology.NodesIdx[from].AddConnection(topology.NodesIdx[to], RailroadDirection.East, RailroadDirection.East, distance, jumpSignals);
					break;
				case 'W':
					topology.NodesIdx[from].AddConnection(topology.NodesIdx[to], RailroadDirection.West, RailroadDirection.West, distance, jumpSignals);
					break;
				}
			}
			rowCount++;
			char[][] reversedRows = new char[rowCount][];
			for (int j = 0; j < rowCount; j++)
			{
				reversedRows[j] = new char[maxColumns];
				Array.Copy(rows[rowCount - j - 1], reversedRows[j], rows[rowCount - j - 1].Length);
			}
			rows = reversedRows;
			return new LevelData(rows, stations, topology, rowCount, maxColumns);
		}
		
		public char CharAt(int rowIdx, int columnIdx)
		{
			if (Level.Length <= rowIdx)
			{
				return ' ';
			}
			char[] row = Level[rowIdx];
			if (row.Length <= columnIdx)
			{
				return ' ';
			}
			return row[columnIdx];
		}
		
	}
}
