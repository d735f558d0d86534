/*
 * Keeps one Endpoint per grid position. Each Endpoint holds the single node placed there (a
 * semaphore, sink or switch) and the track connections that end at that spot. GetOrCreateEndpoint
 * creates entries on first use, so a track end and a node registered in either order meet at the
 * same Endpoint. The Register methods either add a connection or set the node. Clear empties the
 * map and then sets it to null, so a registry cannot be reused after Clear and a new one is needed
 * for each build.
 */
using System;
using System.Collections.Generic;
using Game.Railroad;
using UnityEngine;

namespace Game.Board
{
    public class Endpoint
    {
        private Point point;

        /// <summary>
        /// Connections whose last point lands on this position. RegisterTrack and RegisterAutoBlock
        /// add to it, and nothing removes entries.
        /// </summary>
        public readonly List<Connection> WesternTracks = new List<Connection>();

        public Point Point
        {
            get { return point; }
            set { point = value; }
        }

        public Semaphore Semaphore
        {
            // The Semaphore, Sink and Switch properties each cast Point with `as`, so a property
            // is null when Point is empty or holds another kind of node.
            get { return Point as Semaphore; }
        }

        public Sink Sink
        {
            get { return Point as Sink; }
        }

        public Switch Switch
        {
            get { return Point as Switch; }
        }

        public bool IsOccupied
        {
            // True as soon as a node of any kind has been stored, whatever its kind.
            get { return Point != null; }
        }

        public override string ToString()
        {
            return string.Format(@"Endpoint with {0}", Point?.GetType().Name);
        }
    }


    public class EndpointRegistry
    {
        private Dictionary<Vector2, Endpoint> endpoints = new Dictionary<Vector2, Endpoint>();

        public void RegisterTrack(Vector2 end, Track track)
        {
            var endpoint = GetOrCreateEndpoint(end);
            endpoint.WesternTracks.Add(track);
        }

        public void RegisterAutoBlock(Vector2 end, AutoBlock autoBlock)
        {
            var endpoint = GetOrCreateEndpoint(end);
            endpoint.WesternTracks.Add(autoBlock);
        }

        public void RegisterSemaphore(Vector2 point, Semaphore semaphore)
        {
            var endpoint = GetOrCreateEndpoint(point);
            // This check only rejects a second semaphore at the same spot. The builder checks
            // IsOccupied itself before calling any Register method for a node.
            if (endpoint.Semaphore != null) throw new ArgumentException("semaphore already set at point: " + point);
            endpoint.Point = semaphore;
        }

        public void RegisterSink(Vector2 point, Sink sink)
        {
            var endpoint = GetOrCreateEndpoint(point);
            if (endpoint.Sink != null) throw new ArgumentException("sink already set at point:" + point);
            endpoint.Point = sink;
        }

        public void RegisterSwitch(Vector2 point, Switch swich)
        {
            var endpoint = GetOrCreateEndpoint(point);
            if (endpoint.Switch != null) throw new ArgumentException("switch already set there at point: " + point);
            endpoint.Point = swich;
        }

        public Endpoint GetOrCreateEndpoint(Vector2 point)
        {
            // The entry is created on the first request, so the lookup on the next line always
            // succeeds. Repeated calls with an equal Vector2 return the same Endpoint.
            if (!endpoints.ContainsKey(point)) endpoints[point] = new Endpoint();
            return endpoints[point];
        }

        public void Clear()
        {
            endpoints.Clear();
            endpoints = null;
        }
    }
}
