using UnityEngine;


namespace BrisaTec.Ccg
{
	/// <summary>
	/// Plays a one shot animation on top of looping above
	/// </summary>
	internal class AnimationLoopFade: MonoBehaviour
	{
        /// <summary>
        /// States run in the order listed. Only Disabled leaves the component idle.
        /// </summary>
        private enum State
        {
            Disabled,
            FadingInBegin,
            PlayingBegin,
            FadingInLoop,
            PlayingLoop,
            FadingInEnd,
            PlayingEnd,
            FadingOutEnd
        }

        public AnimationClip BeginClip; 

        public AnimationClip LoopClip;
        
        public AnimationClip EndClip;
        

        public float BeginFadeSeconds;

        public float LoopFadeInSeconds;
        
        public float LoopFadeOutSeconds;

        public float EndFadeOutSeconds;
        

        private State state;

        private Animation myAnimation;
        
        private AnimationState beginClipState;
        
        private AnimationState loopClipState;
        
        private AnimationState endClipState;

        private bool fadingIn;
		

		/// <summary>
		/// Must be called before BeginAnimation. All three clips must exist on the child Animation,
		/// or setting the weights below will throw.
		/// </summary>
		public void Initialize()
		{
			myAnimation = GetComponentInChildren<Animation>();

			GetAnimationState(BeginClip, ref this.beginClipState);
			GetAnimationState(LoopClip, ref this.loopClipState);
			GetAnimationState(EndClip, ref this.endClipState);

			// Set weights to 0 since we're fading them in
			this.beginClipState.weight = 0f;
			this.loopClipState.weight = 0f;
			this.endClipState.weight = 0f;
		}

		private void GetAnimationState(AnimationClip clip, ref AnimationState state)
		{
			state = myAnimation[clip.name];

			if (XDebug.Verify(state != null) == false)
			{
				XDebug.LogWarning("Failed to find animation clip named: {0} on {1}", clip.name, myAnimation);
			}
		}
		
		/// <summary>
		/// Calling this again while the animation is running leaves the state unchanged and only
		/// re-enables fading in.
		/// </summary>
		public void BeginAnimation()
		{
			this.fadingIn = true;
			
			this.enabled = true;

			// This will prevent trying to override an ongoing animation
			if (this.state == State.Disabled)
			{
				this.state = State.FadingInBegin;
			}

			PlayIfNotPlaying(this.BeginClip);
		}

		public void EndAnimation()
		{
			// Jumps to the end crossfade from any state, even partway through the begin clip. The
			// loop weight fades out from whatever it is at that moment.
			this.fadingIn = false;

			this.state = State.FadingInEnd;

			PlayIfNotPlaying(this.EndClip);
		}

		private void PlayIfNotPlaying(AnimationClip clip)
		{
			if (this.myAnimation.IsPlaying(clip.name) == false)
			{
				this.myAnimation.Play(clip.name);
			}
		}
		
		private void Update()
		{
			switch (this.state)
			{
				case State.FadingInBegin:
				{
					// Instantly fade them in if there is no fade time
					float fadeStep = 1f;

					// Each frame adds deltaTime divided by BeginFadeSeconds. For example, with 0.5
					// s at 60 fps it adds about 0.033, so the fade takes 30 frames.
					if (BeginFadeSeconds > 0f)
					{
						fadeStep = Time.deltaTime / BeginFadeSeconds;
					}

					// Fade in the episode introduction
					float fadeAmount = this.beginClipState.weight + fadeStep;

					if (fadeAmount > 1f)
					{
						// Fade completed
						this.beginClipState.weight = 1f;
						this.state = State.PlayingBegin;

						PlayBegin();
					}
					else
					{
						this.beginClipState.weight = fadeAmount;
					}
				}
					break;

				case State.PlayingBegin:

					PlayBegin();

					break;

				case State.FadingInLoop:

					FadeInLoop();

					break;

				case State.PlayingLoop:

					PlayLoop();

					break;

				case State.FadingInEnd:

					FadeInEnd();

					break;

				case State.PlayingEnd:

					PlayEnd();

					break;

				case State.FadingOutEnd:

					FadeOutEnd();

					break;
			}
		}
		
		private void PlayBegin()
		{
			// The loop crossfade starts LoopFadeInSeconds before the begin clip ends. With a 3 s
			// clip and a 1 s fade, it starts at 2 s.
			if (this.beginClipState.time > this.BeginClip.length - this.LoopFadeInSeconds)
			{
				this.state = State.FadingInLoop;
				
				// Prepare the loop clip to fade in
				PlayIfNotPlaying(this.LoopClip);

				FadeInLoop();
			}
		}
		
		private void FadeInLoop()
		{
			// Instantly fade them in if there is no fade time
			float fadeStep = 1f;

			if (LoopFadeInSeconds > 0f)
			{
				// Each frame adds deltaTime divided by LoopFadeInSeconds, so at 2.5 s in the
				// example above the loop weight is about 0.5.
				fadeStep = Time.deltaTime / LoopFadeInSeconds;
			}

			// Fade the episode introduction
			float fadeAmount1 = this.beginClipState.weight - fadeStep;

			// Fade in the episode loop
			float fadeAmount2 = this.loopClipState.weight + fadeStep;
			
			if (fadeAmount1 < 0f)
			{
				this.beginClipState.weight = 0f;
			}
			else
			{
				this.beginClipState.weight = fadeAmount1;
			}

			if (fadeAmount2 > 1f)
			{
				// Fade completed
				this.loopClipState.weight = 1f;
				this.beginClipState.weight = 0f;

				this.state = State.PlayingLoop;
			}
			else
			{
				this.loopClipState.weight = fadeAmount2;
			}
		}
		
		/// <summary>
		/// Waits in the loop until EndAnimation clears fadingIn.
		/// </summary>
		private void PlayLoop()
		{
			// Once fading in has stopped, proceed to fade in the end clip
			if (this.fadingIn == false)
			{
				this.state = State.FadingInEnd;

				FadeInEnd();
			}
		}
		
		private void FadeInEnd()
		{
			// Instantly fade loop out if there is no fade time
			float fadeStep = 1f;

			if (this.LoopFadeOutSeconds > 0f)
			{
				// The loop fades out and the end clip fades in at the same rate, so the two
				// weights sum to about 1 during the crossfade.
				fadeStep = Time.deltaTime / this.LoopFadeOutSeconds;
			}

			// Fade the episode loop
			float fadeAmount1 = this.loopClipState.weight - fadeStep;

			// Fade in the episode end
			float fadeAmount2 = this.endClipState.weight + fadeStep;
			
			if (fadeAmount1 < 0f)
			{
				this.loopClipState.weight = 0f;
			}
			else
			{
				this.loopClipState.weight = fadeAmount1;
			}

			if (fadeAmount2 > 1f)
			{
				// Fade completed
				this.endClipState.weight = 1f;
				this.loopClipState.weight = 0f;

				// Once weight is zero stop the animation
				this.myAnimation.Stop(this.LoopClip.name);
				
				this.state = State.PlayingEnd;
			}
			else
			{
				this.endClipState.weight = fadeAmount2;
			}
		}
		
		private void PlayEnd()
		{
			// The fade-out starts EndFadeOutSeconds before the end clip finishes.
			if (this.endClipState.time > this.EndClip.length - this.EndFadeOutSeconds)
			{
				this.state = State.FadingOutEnd;
				
				FadeOutEnd();
			}
		}
		
		private void FadeOutEnd()
		{
			// This has no zero guard. With EndFadeOutSeconds at 0 and a positive deltaTime the
			// step is infinite, so the fade finishes on the first frame.
			float fadeStep = Time.deltaTime / this.EndFadeOutSeconds;

			// Fade the episode end padding
			float fadeAmount = this.endClipState.weight - fadeStep;
			
			if (fadeAmount < 0f)
			{
				this.endClipState.weight = 0f;

				this.state = State.Disabled;
				
				// No Need to Update this object anymore
				this.enabled = false;
			}
			else
			{
				this.endClipState.weight = fadeAmount;
			}
		}

	}
}
