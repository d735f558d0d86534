/*
 * Shows queued score messages one at a time, each fading out over five seconds of real time.
 * Update works as a two-state machine. With nothing shown, it dequeues the next message and sizes
 * the panel to its text, or hides the panel if the queue is empty. With a message shown, it calls
 * Fade, which clears the message once the time is up so the next frame can take the next one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Train;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;

namespace Game.Hud
{
	[RequireComponent(typeof(CanvasGroup))]
	public class ScoreMessagePanel : MonoBehaviour
	{
		public TextMeshProUGUI ScoreMessage;
		public DetailPanel DetailPanel;

		private class Message
		{
			public readonly Train.Train Train;
			[NotNull]
			public readonly string Text;

			public Message([NotNull] Train.Train train, [NotNull] string text)
			{
				if (text == null) throw new ArgumentNullException("text");

				Train = train;
				Text = text;
			}
		}

		float animationStarted;
		readonly Queue<Message> messagesToDisplay = new Queue<Message>();

		Message displayedMessage;

		private void Awake()
		{
		}

		private void Update()
		{
			if (displayedMessage == null)
			{
				if (messagesToDisplay.Any())
				{
					displayedMessage = messagesToDisplay.Dequeue();
					ScoreMessage.text = displayedMessage.Text;
					ScoreMessage.ForceMeshUpdate();
					// ForceMeshUpdate makes textBounds reflect the new text this frame. The
					// extents are half-sizes, so extents.x of 100 gives a width of 200 + 20
					// padding = 220.
					GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, ScoreMessage.textBounds.extents.x*2 + 20);
					animationStarted = UnityEngine.Time.realtimeSinceStartup;
				}
				else
				{
					Hide();
				}
			}
			else
			{
				Fade();
			}
		}

		private void Fade()
		{
			var fadeDuration = 5f;
			// realtimeSinceStartup keeps the fade independent of the game's time scale.
			var animationTime = UnityEngine.Time.realtimeSinceStartup - animationStarted;
			if (animationTime > fadeDuration)
			{
				displayedMessage = null;
			}

			var group = GetComponent<CanvasGroup>();
			// For example, at 2.5 s the alpha is 1 - 2.5/5 = 0.5.
			group.alpha = (1-animationTime / fadeDuration);
			// While a message is visible the panel accepts clicks, so OpenTrainDetail can fire.
			// Hide turns this off again.
			group.blocksRaycasts = true;
			group.interactable = true;
		}

		private void Hide()
		{
			var group = GetComponent<CanvasGroup>();
			group.alpha = 0;
			group.blocksRaycasts = false;
			group.interactable = false;
		}

		public void EnqueueMessage(Train.Train train, string message)
		{
			messagesToDisplay.Enqueue(new Message(train, message));
		}

		public void ClearMessages()
		{
			// Only pending messages are dropped; the one on screen keeps fading.
			messagesToDisplay.Clear();
		}

		[UsedImplicitly]
		public void OpenTrainDetail()
		{
			if(displayedMessage.Train == null) return;

			this.DetailPanel.ShowTrain(displayedMessage.Train);
		}
	}
}
