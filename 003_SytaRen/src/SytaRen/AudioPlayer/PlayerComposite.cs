/*
 * Plays a list of child players back to back as one continuous timeline. Each child has a range: x
 * is where its slice starts and y where it ends, both in the child's own time. Composite time is
 * the summed lengths of all earlier ranges plus the current child's time minus its range start.
 * Only the child at `index` is active. `ChangeTape` pauses the outgoing child, moves the listener
 * to the new child and seeks the new child to its range start. A snippet is advanced in two ways:
 * `Update` compares the child's time with its range end, and `OnChildPlayChanged` reacts when a
 * child reports Ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SytaRen.AudioPlayer {
    public class PlayerComposite : IPlayer {
        /// <summary>
        /// Index to the current player
        /// </summary>
        private int index = 0;

        /// <summary>
        /// Player that is played.
        /// </summary>
        private AudioSource player;

        /// <summary>
        /// Children that contain the actual audio as its Int is present in range.
        /// Range defines the window which time from the whole stream the Player containts
        /// </summary>
        private List<Tuple<Vector2, IPlayer>> children;

        /// <summary>
        /// Raised with the composite as sender. It relays child state changes, except an Ended that
        /// leads on to a next snippet, and it also signals Ended after the last snippet.
        /// </summary>
        private AudioPlayerEvent _playChanged = new AudioPlayerEvent();

        /// <summary>
        /// Creates a comparisment with one tape
        /// </summary>
        /// <param name="singleAudio">tap in the compisition</param>
        public PlayerComposite(AudioClip singleAudio, AudioSource player) : this(new List<Tuple<Vector2, AudioClip>> {
            new Tuple<Vector2, AudioClip>(new Vector2(0, singleAudio.length), singleAudio)
        }, player) {
        }

        /// <summary>
        /// creates a composite with given audio parts
        /// </summary>
        /// <param name="audioSnippets">A collection of range and audio clip that can be played tocether</param>
        /// <param name="player">Player that will play</param>
        public PlayerComposite(IEnumerable<Tuple<Vector2, AudioClip>> audioSnippets, AudioSource player) {
            // This one AudioSource is handed to every PlayerAudio child, so the clip-backed
            // snippets share it.
            this.player = player;

            children = audioSnippets.Select(t => {
                Vector2 range = t.Item1;
                IPlayer child;

                // A snippet without a clip becomes a timer-only PlayerMock whose length is the
                // range end y, so it can count up to where the range stops.
                if (t.Item2 != null)
                    child = new PlayerAudio(t.Item2, player);
                else
                    child = new PlayerMock(t.Item1.y);

                return new Tuple<Vector2, IPlayer>(range, child);
            }).ToList();

            // This selects child 0, seeks it to its range start and subscribes to it. With an
            // empty list, `ChangeTape` only logs a warning and the index stays 0.
            Stop();
        }
        /// <summary>
        /// Replaces the child at `index` with a new range and a new player. A null clip gives a
        /// PlayerMock of length `toTime`.
        /// </summary>
        public void SetAudioSnippet(int index, AudioClip clip, float fromTime, float toTime) {
            IPlayer mock;

            if (clip == null) {
                mock = new PlayerMock(toTime);
            }
            else {
                mock = new PlayerAudio(clip, player);
            }

            Tuple<Vector2, IPlayer> newValue = new Tuple<Vector2, IPlayer>(new Vector2(fromTime, toTime), mock);

            // The slot being replaced is the active one, so its child time and playing state are
            // carried over. Its listeners are removed first, so the old player can no longer reach
            // `OnChildPlayChanged`.
            if (this.index == index) {
                float time = children[index].Item2.GetTime();
                bool playing = children[index].Item2.CurrentState == PlayState.Playing;

                children[index].Item2.OnPlayChanged.RemoveAllListeners();
                children[index].Item2.Pause();

                children[index] = newValue;
                // The new child is seeked to the old child's own time value. No range offset is
                // applied.
                children[index].Item2.SetTime(time);

                if (playing)
                    children[index].Item2.Play();

                children[index].Item2.OnPlayChanged.AddListener(OnChildPlayChanged);
            }
            else {
                // An inactive slot is swapped without subscribing. `ChangeTape` adds the listener
                // when the slot becomes current.
                children[index] = newValue;
            }
        }

        public void Update() {
            // Every child is ticked, not only the current one. PlayerMock children detect their
            // end only inside `Update`.
            children.ForEach(t => t.Item2.Update());

            //check if the next audio snippet has to play
            Tuple<Vector2, IPlayer> curTape = children[this.index];
            // The range end y is compared in child time. For the range (2, 5), reaching child time
            // 5 ends the snippet even if the clip is longer.
            if (curTape.Item2.CurrentState == PlayState.Playing && curTape.Item2.GetTime() >= curTape.Item1.y) {
                if (this.index + 1 < this.children.Count) {
                    ChangeTape(this.index+1);
                    GetCurrentChild().Play();
                }
                else {
                    // This is the last snippet, so there is nothing to advance to. It is paused
                    // and Ended is raised directly.
                    curTape.Item2.Pause();
                    OnPlayChanged.Invoke(this, PlayState.Ended);
                }
            }
        }

        public AudioPlayerEvent OnPlayChanged {
            get {
                return _playChanged;
            }
        }

        public PlayState CurrentState {
            get {
                // Once composite time reaches the full length, Ended is reported whatever state
                // the current child is in.
                return GetTime() >= GetLength() ? PlayState.Ended : GetCurrentChild().CurrentState;
            }
        }

        public float GetLength() {
            // The full length is the sum of all range lengths. For the ranges (0,4) and (2,5) that
            // is 4 + 3 = 7.
            return GetTimeBeforeSnippet(children.Count);
        }

        public float GetTime() {
            // Reading the time runs `Update` first, so a plain time query can switch snippets and
            // fire events.
            Update();

            float length = GetLength();
            float inCurrentPart = GetTimeInCurrentSnippet();

            float beforeThisPart = GetTimeBeforeSnippet(this.index);
            // Worked example: index 1, ranges (0,4) and (2,5), child time 3 gives 4 + (3 − 2) = 5.
            float overall = beforeThisPart + inCurrentPart;

            // The result is clamped to the full length, and an Ended child reports the full
            // length. A child time below its range start would give a negative value, which
            // `Math.Max` lifts to 0.
            if (overall >= length || GetCurrentChild().CurrentState == PlayState.Ended) {
                return length;
            }
            else {
                return Math.Max(0, overall);
            }
        }

        public void Pause() {
            GetCurrentChild().Pause();
        }

        public void Play() {
            // When play is requested at or past the end, playback restarts from the first snippet
            // instead.
            if (GetTime() >= GetLength() || CurrentState == PlayState.Ended) {
                Stop();
            }

            GetCurrentChild().Play();
        }

        /// <summary>
        /// Stops playing
        /// </summary>
        public void Stop() {
            ChangeTape(0);
        }

        public void SetTime(float time) {
            int index = GetIndex(time);
            float timeInSnippet = time - GetTimeBeforeSnippet(index);

            bool indexChanged = index != this.index;
            // The playing state is captured before `ChangeTape`, because `ChangeTape` pauses the
            // outgoing child.
            bool isPlaying = this.CurrentState == PlayState.Playing;

            if (indexChanged)
                ChangeTape(index);

            // Worked example: for time 5 with ranges (0,4) and (2,5), `GetIndex` gives 1 and
            // `timeInSnippet` = 1, so childTime = 2 + 1 = 3. The value is capped at the range end
            // of 5.
            float childTime = children[index].Item1.x + timeInSnippet;
            childTime = Math.Min(childTime, children[index].Item1.y);

            GetCurrentChild().SetTime(childTime);

            if (isPlaying)
                GetCurrentChild().Play();
        }

        public bool HasData() {
            return GetCurrentChild().HasData();
        }

        private IPlayer GetCurrentChild() {
            return children[index].Item2;
        }

        /// <summary>
        /// Gets the index of the audio that should be played at given time
        /// </summary>
        private int GetIndex(float extTime) {
            // Returns the first index whose cumulative end is strictly greater than `extTime`. A
            // time exactly on a boundary (4 with the ranges above) therefore maps to the next
            // snippet. Times at or past the total length map to the last index.
            float total = 0;
            for (int i = 0; i < children.Count; i++) {
                total += GetSnippetLength(i);
                if (total > extTime) {
                    return i;
                }
            }
            return children.Count - 1;
        }

        /// <summary>
        /// Gets the length of a specific audio snippet based ono the range
        /// </summary>
        private float GetSnippetLength(int index) {
            return children[index].Item1.y - children[index].Item1.x;
        }

        /// <summary>
        /// Length of the audio in a tape
        /// </summary>
        private float GetTimeInCurrentSnippet() {
            return GetCurrentChild().GetTime() - children[index].Item1.x;
        }

        private float GetTimeBeforeSnippet(int toIndex) {
            // Sums the range lengths of the first `toIndex` children. 0 gives 0, and
            // `children.Count` gives the whole length.
            return children.Take(toIndex).Sum(t => t.Item1.y - t.Item1.x);
        }

        /// <summary>
        /// Advances to the next snippet and starts it. Returns false on the last snippet so the
        /// caller can report Ended instead.
        /// </summary>
        private bool ChangeTapePlay() {
            if (index + 1 < children.Count) {
                ChangeTape(index + 1);
                GetCurrentChild().Play();
                return true;
            }
            return false;
        }

        private void ChangeTape(int index) {
            // Out-of-range indices leave the current child and its subscription untouched.
            if (index < 0 || index >= children.Count) {
                Debug.LogWarningFormat("PlayerComposite called to change to child out of bounds {0}", index);
                return;
            }

            // This removes every listener on the outgoing child, not only this composite's
            // handler.
            GetCurrentChild().OnPlayChanged.RemoveAllListeners();
            GetCurrentChild().Pause();

            this.index = index;

            // A new child always starts at its range start, not at zero.
            float childTime = children[index].Item1.x;
            GetCurrentChild().SetTime(childTime);
            GetCurrentChild().OnPlayChanged.AddListener(OnChildPlayChanged);
        }

        /// <summary>
        /// A child that ended moves playback to the next snippet silently. Only the last child's
        /// Ended, and every other state, is forwarded with the composite as sender.
        /// </summary>
        private void OnChildPlayChanged(IPlayer player, PlayState newState) {
            if (newState == PlayState.Ended) {
                if (ChangeTapePlay()) {
                    return;
                }
            }
            OnPlayChanged.Invoke(this, newState);
        }
    }
}
