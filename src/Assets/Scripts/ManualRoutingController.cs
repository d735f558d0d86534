/*
 * Lets the player toggle routes one semaphore at a time. Toggling an acting semaphore either marks
 * it allocated and claims the nodes on its path to the next semaphore, or frees it and those
 * nodes. The list of allocated semaphores is walked again after every change, so paths shared with
 * a semaphore that is still allocated are claimed again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Game.Railroad;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Profiling;

namespace Game
{
	public class ManualRoutingController : MonoBehaviour
	{
		private readonly List<Semaphore> allocatedSemaphores = new List<Semaphore>();

		/// <summary>
		/// Toggles only acting semaphores with neighbours on both sides; other states are left
		/// alone. The state is set before the list changes, because the refresh drops any listed
		/// semaphore that is not Allocated.
		/// </summary>
		public void AllocateSemaphore(Semaphore semaphore)
		{
			if (!semaphore.IsActing)
				return;
			if (semaphore.West == null || semaphore.East == null)
				return;
			
			if (semaphore.AllocationState == Node.State.Allocated)
			{
				semaphore.AllocationState = Node.State.Free;
				this.DeallocatePath(semaphore);
			}
			else if (semaphore.AllocationState == Node.State.Free)
			{
				semaphore.AllocationState = Node.State.Allocated;
				this.AllocateNewSemaphore(semaphore);
			}
		}
		
		/// <summary>
		/// Unlike AllocateSemaphore, freeing does not require both neighbours.
		/// </summary>
		public void DeallocateSemaphore(Semaphore semaphore)
		{
			if (!semaphore.IsActing)
				return;

			if (semaphore.AllocationState == Node.State.Allocated)
			{
				semaphore.AllocationState = Node.State.Free;
				this.DeallocatePath(semaphore);
			}
		}

		private void AllocateNewSemaphore(Semaphore semaphore)
		{
			this.allocatedSemaphores.Add(semaphore);
			this.RefreshSemaphoreAllocation();
		}

		public void RefreshSemaphoreAllocation()
		{
			this.allocatedSemaphores.RemoveAll(semaphore => semaphore.AllocationState != Node.State.Allocated);
			this.allocatedSemaphores.ForEach(semaphore =>
			{
				Node previous = null;
				// Each walk stops at the first node MakeAllocation rejects, so nodes beyond it
				// stay unclaimed.
				foreach (var node in semaphore.PathToNextSemaphore())
				{
					if (!MakeAllocation(node, previous, Node.State.Allocated))
						break;
					previous = node;
				}
			});
		}

		private void DeallocatePath(Semaphore semaphore)
		{
			Node previous = null;
			foreach (var node in semaphore.PathToNextSemaphore())
			{
				// Freeing ignores rejections and walks the whole path; the refresh afterwards
				// reclaims nodes that lie on paths of other allocated semaphores.
				MakeAllocation(node, previous, Node.State.Free);
				previous = node;
			}

			this.allocatedSemaphores.Remove(semaphore);
			this.RefreshSemaphoreAllocation();
		}

		/// <summary>
		/// Returns whether the walk may continue. A node in any state other than Free or Allocated
		/// stops it unchanged, and a semaphore not acting from the previous node is passed over
		/// unchanged. A switch not connected to the previous node stops the walk, and every other
		/// node takes the new state.
		/// </summary>
		private static bool MakeAllocation(Node node, Node previous, Node.State newState)
		{
			if (node.AllocationState != Node.State.Free && node.AllocationState != Node.State.Allocated)
			{
				return false;
			}

			var semaphore = node as Semaphore;
			if (semaphore != null && previous != null && !semaphore.IsActingFrom(previous as Connection))
			{
				return true;
			}
           
			var switch_ = node as Switch;
			if (switch_ != null && previous != null && !switch_.Connected.Contains(previous))
			{
				return false;
			}

			node.AllocationState = newState;
			return true;
		}
	}
}
