using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace GameOrient
{
    internal sealed partial class Menus
    {
        private sealed class CourseLayout
        {
            public Rect KmRow;

            public Rect CountRow;

            public Rect OwnLine;

            public Rect RealLine;

            public Rect OwnHint;

            public Rect CourseHint;

            public float Bottom;

            public readonly List<(int colour, int count, Rect rect)> Options = new List<(int, int, Rect)>();

            public readonly List<(int colour, Rect rect, string text)> Heads = new List<(int, Rect, string)>();

            public readonly Rect[] GameHints = new Rect[2];
        }

        private sealed class MakerProgress : IWorldProgress, IProgress<string>
        {
            public volatile string Now = "";

            /// <summary>The world being filled in, set when it is begun.</summary>
            public volatile World Building;

            public void Begun(World w)
            {
                Building = w;
            }

            /// <summary>The seconds since Reset, on the maker's own stopwatch.</summary>
            public double Seconds => clock.Elapsed.TotalSeconds;

            private readonly Stopwatch clock = new Stopwatch();

            /// <summary>When each step began, in seconds, -1 until it does.</summary>
            public readonly double[] Began = new double[12];

            /// <summary>The last step begun, -1 before any of them has.</summary>
            public volatile int Step = -1;

            /// <summary>
            /// The seconds each step took: a step lasts until the next one begins,
            /// and the last until the maker is done.
            /// </summary>
            public volatile double[] Took;

            /// <summary>
            /// Starts over before a course is worked on: clears the steps and
            /// restarts the stopwatch.
            /// </summary>
            public void Reset()
            {
                Now = "";
                Building = null;
                Step = -1;
                for (int i = 0; i < Began.Length; i++)
                {
                    Began[i] = -1;
                }
                clock.Restart();
            }

            /// <summary>
            /// Notes what the maker is doing now and when its step began; a step
            /// at or before the last one begun is not counted again.
            /// </summary>
            public void Report(string s)
            {
                Now = s;
                int n = StepOf(s);
                if (n <= Step)
                {
                    return;
                }
                Began[n] = Seconds;
                Step = n;
            }

            /// <summary>
            /// Writes how long each step took into Took, unless a step was never begun.
            /// </summary>
            public void Done()
            {
                double end = Seconds;
                double[] done = new double[StepCount];
                for (int i = 0; i < StepCount; i++)
                {
                    if (Began[i] < 0)
                    {
                        return;
                    }
                    done[i] = (i + 1 < StepCount ? Began[i + 1] : end) - Began[i];
                }
                Took = done;
            }
        }

        private enum Ask
        {
            None,
            Replace,
            Delete
        }

        public enum MenuAct
        {
            None,
            Start,
            Close,
            Jump,
            Quit,
            ShowRun,
            EndRace,
            Again
        }

        public enum Page
        {
            Main,
            Demo,
            Course,
            Workshop,
            Scale,
            Speed,
            Scenery,
            Weather,
            Timing,
            Input,
            Results,
            Help,
            Privacy,
            About,
            Jump,
            Reset,
            Quit,
            MapMaker,
            Backdrops,
            Developer,
            Topptur,
            Vandring,
            VandringKart,
            CourseMode,
            ResultsMenu,
            Kompass,
            Avoid,
            Settings,
            CompassChoice,
            MapSymbols,
            Tips,
            OwnPlan,
            Mouse,
            Kanvas,
            Tur = Course
        }

        private enum SendState
        {
            Idle,
            Sending,
            Sent,
            Failed,
            Missing,
            BadEmail
        }

        private enum Setting
        {
            ScreenHeight,
            MapScale,
            Pace,
            Graphics,
            Mountains,
            ForestSound,
            Music,
            Weather,
            HoldClock,
            RealPace
        }
    }
}
