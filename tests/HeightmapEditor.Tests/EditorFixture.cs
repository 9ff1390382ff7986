using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework;
using Heightmap_Editor.Menu;
using Xunit;

namespace Heightmap_Editor.Tests
{
    /// <summary>
    /// Runs the real editor as Program does, on a thread of its own, in the test's X display.
    /// Tests hand work to the game thread with Invoke, which runs it during a frame's Update.
    /// </summary>
    public sealed class EditorFixture : IDisposable
    {
        readonly ConcurrentQueue<Action> _work = new ConcurrentQueue<Action>();
        readonly Thread _thread;
        Exception _failure;

        public HeightmapEditor Editor { get; private set; }

        /// <summary>
        /// What the first frame held, before any test changed it.
        /// </summary>
        public GameScreen[] StartScreens { get; private set; }
        public HeightmapEditor.VertexPositionColorNormal[][] StartChunks { get; private set; }
        public int StartWidth { get; private set; }
        public int StartHeight { get; private set; }

        public EditorFixture()
        {
            _thread = new Thread(() =>
            {
                try
                {
                    using (HeightmapEditor editor = new HeightmapEditor())
                    {
                        editor.Components.Add(new WorkRunner(editor, _work));
                        Editor = editor;
                        editor.Run();
                    }
                }
                catch (Exception e)
                {
                    _failure = e;
                }
            });
            _thread.Start();
            Invoke(() =>
            {
                StartScreens = Editor._screenManager.GetScreens();
                StartChunks = Editor.VertexChunks;
                StartWidth = Editor.TerrainWidth;
                StartHeight = Editor.TerrainHeight;
                return 0;
            });
        }

        /// <summary>
        /// Runs the function on the game thread in the next frame and returns its result.
        /// </summary>
        public T Invoke<T>(Func<T> function)
        {
            T result = default(T);
            Exception error = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            _work.Enqueue(() =>
            {
                try { result = function(); }
                catch (Exception e) { error = e; }
                done.Set();
            });
            Stopwatch clock = Stopwatch.StartNew();
            while (!done.Wait(100))
            {
                if (!_thread.IsAlive)
                    throw new InvalidOperationException("The editor stopped.", _failure);
                if (clock.Elapsed > TimeSpan.FromSeconds(60))
                    throw new TimeoutException("The editor ran no frame for a minute.");
            }
            if (error != null)
                throw new InvalidOperationException("The call failed on the game thread.", error);
            return result;
        }

        public void Invoke(Action action)
        {
            Invoke(() => { action(); return 0; });
        }

        /// <summary>
        /// Checks the condition once a frame until it holds; fails after 600 frames.
        /// </summary>
        public void WaitFor(Func<bool> condition, string what)
        {
            for (int frame = 0; frame < 600; frame++)
                if (Invoke(condition))
                    return;
            Assert.Fail("Waited 600 frames for: " + what);
        }

        /// <summary>
        /// Generates a map under the editor's picking lock: a picking thread started in a recent
        /// frame must not read the map while it is replaced.
        /// </summary>
        public void GenerateNew(int width, int height)
        {
            Invoke(() =>
            {
                lock (Editor._getTriangleLock)
                    Editor.GenerateNew(width, height);
            });
        }

        /// <summary>
        /// Closes every menu screen and waits until they are gone, so the editor takes input.
        /// </summary>
        public void CloseScreens()
        {
            Invoke(() =>
            {
                foreach (GameScreen screen in Editor._screenManager.GetScreens())
                    screen.ExitScreen();
            });
            WaitFor(() => !Editor._screenManager.GetScreens().Any(), "no screen open");
        }

        /// <summary>
        /// Runs xdotool in the test's display, as a person's mouse and keyboard.
        /// </summary>
        public static void Xdotool(params string[] arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("xdotool");
            foreach (string argument in arguments)
                start.ArgumentList.Add(argument);
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        public void Dispose()
        {
            if (_thread.IsAlive)
                Invoke(() => Editor.Exit());
            _thread.Join(TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// A component of the editor's own that runs the queued work each frame.
        /// </summary>
        class WorkRunner : GameComponent
        {
            readonly ConcurrentQueue<Action> _work;

            public WorkRunner(Game game, ConcurrentQueue<Action> work)
                : base(game)
            {
                _work = work;
            }

            public override void Update(GameTime gameTime)
            {
                Action action;
                while (_work.TryDequeue(out action))
                    action();
            }
        }
    }

    [CollectionDefinition("Editor")]
    public class EditorCollection : ICollectionFixture<EditorFixture>
    {
    }
}
