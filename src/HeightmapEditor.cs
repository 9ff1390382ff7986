/*
 * Runs an interactive terrain heightmap editor on the XNA/MonoGame Game loop. The terrain is a
 * grid of chunks, each with 65×65 vertices and a fixed triangle index list. Neighbouring chunks
 * duplicate their shared edge vertices, and the position helpers map world coordinates to (chunk,
 * vertex) pairs and add those duplicates. While no menu screen is open, each Update reads
 * keyboard/mouse or gamepad input, moves and clamps an orbiting camera, and raises or lowers the
 * vertices under a circular brush. It also starts a background thread that casts a ray from the
 * cursor or screen centre to place the brush. Draw renders the chunks around the camera in
 * wireframe, then the brush ring, a crosshair and the menus, reading the brush's world matrix
 * under _getTriangleLock, which the picking thread holds while writing brush state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.Threading;
using Heightmap_Editor.Menu;
using Heightmap_Editor.Menu.Screens;

namespace Heightmap_Editor
{
    /// <summary>
    /// This is the main type for your game.
    /// </summary>
    public class HeightmapEditor : Game
    {
        /// <summary>
        /// Vertex layout carrying position, colour and a lighting normal; the chunk arrays are
        /// built of this type and passed to DrawUserIndexedPrimitives with the declaration below.
        /// </summary>
        public struct VertexPositionColorNormal
        {
            public Vector3 Position;
            public Color Color;
            public Vector3 Normal;
            /// <summary>
            /// Byte offsets follow the field order: the Vector3 position fills bytes 0–11, the
            /// packed 4-byte Color fills 12–15, and the normal starts at 16, giving a 28-byte
            /// vertex. Reordering or adding fields means updating these offsets too.
            /// </summary>
            public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration
            (
                new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
                new VertexElement(12, VertexElementFormat.Color, VertexElementUsage.Color, 0),
                new VertexElement(16, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0)
            );
        }


        #region Attributes

        private GraphicsDeviceManager _graphics;
        private SpriteBatch _spriteBatch;

        // Device
        private GraphicsDevice device;

        // Textures
        private Texture2D _heightmap;
        private Texture2D _crosshair;
        // Menu
        public ScreenManager _screenManager;

        // Inputs
        private KeyboardState _keyboard_old;
        /// <summary>
        /// Each input device keeps the previous and the current frame's state, and comparing the
        /// two gives press-once behaviour, such as Tab opening the menu only on the frame it goes
        /// down.
        /// </summary>
        private KeyboardState _keyboard_current;
        private MouseState _mouse_old;
        private MouseState _mouse_current;
        private GamePadState _gamepad_old;
        private GamePadState _gamepad_current;
        /// <summary>
        /// Held by the picking thread while it writes _selectorPosition, _selectorWorld and
        /// _selectorPoints, and by Draw while it reads _selectorWorld.
        /// </summary>
        public object _getTriangleLock = new object();
        private bool _useGamepad = false;
        public bool UseGamepad
        {
            get
            {
                return _useGamepad;
            }
            set
            {
                _useGamepad = value;
            }
        }
        /// <summary>
        /// Brush radius in world units; it scales the red ring and bounds the circle of vertices
        /// that the brush edits.
        /// </summary>
        private float _selectorScale = 5f;
        public float SelectorScale
        {
            get { return _selectorScale; }
            // Values outside 1–20 are dropped rather than clamped, so the old value stays: at 20,
            // adding 0.5 gives 20.5, which is ignored, and the scale remains 20.
            set { if (value >= 1f && value <= 20f) _selectorScale = value; }
        }
        /// <summary>
        /// Assigned in Initialize; until then Instance returns null.
        /// </summary>
        private static HeightmapEditor _instance;
        public static HeightmapEditor Instance
        {
            get
            {
                return _instance;
            }
            set
            {
                _instance = value;
            }
        }
        // Map Information
        private volatile VertexPositionColorNormal[][] _vertexChunks;
        /// <summary>
        /// One index array per chunk, indexed like the vertex chunks as chunkX + chunkY *
        /// _terrainWidth. Each holds 64×64 squares × 6 = 24576 indices into that chunk's 65×65 =
        /// 4225 vertices.
        /// </summary>
        private int[][] _indicesChunks;
        private VertexPositionColor[] _vertexSelection;
        private int[] _indicesSelection;
        /// <summary>
        /// Returns the live array, not a copy, so callers see and can change the same vertices the
        /// editor draws.
        /// </summary>
        public VertexPositionColorNormal[][] VertexChunks
        {
            get
            {
                return _vertexChunks;
            }
        }
        private bool _lod2Enabled = false;
        public bool LOD2Enabled
        {
            get { return _lod2Enabled; }
            private set { _lod2Enabled = value; }
        }

        private int _terrainWidth = 0;
        public int TerrainWidth
        {
            get { return _terrainWidth; }
        }
        private int _terrainHeight = 0;
        public int TerrainHeight
        {
            get { return _terrainHeight; }
        }

        // Selection drawing
        private volatile List<int> _drawnchunks = new List<int> { 0 };
        /// <summary>
        /// Index of the chunk under the camera's target, refreshed at the start of each Update;
        /// picking and drawing both work on the chunks around it.
        /// </summary>
        private int _currentChunk = 0;

        // Matrix
        private Matrix _projection;
        private Matrix _camera;

        // Effect 
        private Effect _effect;
        private Matrix _selectorWorld;

        /// <summary>
        /// World position where the cursor ray last hit the terrain. PickedTriangle only overwrites
        /// it on a hit, so a miss leaves the brush where it was.
        /// </summary>
        private Vector3 _selectorPosition = Vector3.Zero;
        /// <summary>
        /// Vertices under the brush as (chunk index, vertex index, distance from centre) triples;
        /// Update walks this list to raise or lower the terrain.
        /// </summary>
        private volatile List<Vector3> _selectorPoints = new List<Vector3>();

        // Camera properties
        private Vector3 _cameraPos;
        /// <summary>
        /// Camera pitch and yaw in radians; Update clamps pitch to 5–70 degrees.
        /// </summary>
        private float _camXrot = 0f;
        private float _camYrot = 0f;
        /// <summary>
        /// Distance of the eye from _cameraPos along the rotated view direction, clamped to 15–70;
        /// movement speed scales with it.
        /// </summary>
        private float _camViewDist = 40.0f;

        private SpriteFont _verdana;

        /// <summary>
        /// Update sets this true on frames with no screen open and false when it opens one; when
        /// false, Draw fades the back buffer and draws the menus over the scene.
        /// </summary>
        private bool _allowMove = false;
        
        #endregion Attributes
        
        public HeightmapEditor()
        {
            UseGamepad = false;
            // Goes through the setter, so the value must lie in 1–20 to take effect.
            SelectorScale = 5f;
            _graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
            // Capturing the states now means the first Update's old state holds a real reading
            // instead of defaults.
            _keyboard_current = Keyboard.GetState();
            _mouse_current = Mouse.GetState();
            _gamepad_current = GamePad.GetState(PlayerIndex.One);
        }

        #region Main methods

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
            // Fixed 800×600 window; the crosshair and gamepad picking use these preferred sizes to
            // find the screen centre.
            _graphics.PreferredBackBufferWidth = 800;
            _graphics.PreferredBackBufferHeight = 600;
            _graphics.IsFullScreen = false;
            _graphics.ApplyChanges();
            Window.Title = "Heightmap Editor";

            // The device must be assigned before SetUpCamera, which reads its viewport's aspect
            // ratio.
            device = _graphics.GraphicsDevice;

            SetUpCamera();

            Instance = this;

            // Without a fixed time step, Update runs with variable frame lengths, which is why
            // camera motion and terrain edits are all multiplied by the elapsed time.
            IsFixedTimeStep = false;
            IsMouseVisible = true;

            // Initialize SpriteBatch
            _spriteBatch = new SpriteBatch(device);

            // The brush ring's vertices must exist before the first Draw.
            GenerateSelector();

            // Created before base.Initialize, because the base Initialize calls LoadContent, which
            // initialises the manager and pushes the main menu.
            _screenManager = new ScreenManager(this);
            
            base.Initialize();
        }

        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
            device = _graphics.GraphicsDevice;
            // The shader must expose the ColoredNoShading and Colored techniques and the World,
            // View, Projection, LightDirection, Ambient and EnableLighting parameters used in this
            // class.
            _effect = Content.Load<Effect>("HeightmapShader");
            _crosshair = Content.Load<Texture2D>("Crosshair");
            _verdana = Content.Load<SpriteFont>("Verdana");

            // Builds a 2×2-chunk map (128×128 units) so Draw has terrain from the first frame.
            GenerateNew(2, 2);

            _screenManager.Initialize();
            // The editor starts with the main menu open, so input and movement wait until it is
            // closed.
            _screenManager.AddScreen(new MainMenu(), PlayerIndex.One);
        }

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// </summary>
        protected override void UnloadContent()
        {
        }

        #endregion Main methods

        /// <summary>
        /// Sets _allowMove directly; Update overwrites it with true on any frame where no screen is
        /// open.
        /// </summary>
        public void MoveEnabling(bool enabled)
        {
            _allowMove = enabled;
        }
        /// <summary>
        /// Switches to unculled wireframe with the unlit technique. Draw calls this each frame, so
        /// both the terrain and the brush ring are drawn as lines.
        /// </summary>
        public void Wireframe()
        {
            RasterizerState rs = new RasterizerState();
            rs.CullMode = CullMode.None;
            rs.FillMode = FillMode.WireFrame;
            _graphics.GraphicsDevice.RasterizerState = rs;
            _effect.CurrentTechnique = _effect.Techniques["ColoredNoShading"];
        }
        /// <summary>
        /// Switches to solid, unculled fill with the lit technique, lighting from a fixed
        /// normalised direction with 0.1 ambient.
        /// </summary>
        public void Textured()
        {
            RasterizerState rs = new RasterizerState();
            rs.CullMode = CullMode.None;
            rs.FillMode = FillMode.Solid;
            _graphics.GraphicsDevice.RasterizerState = rs;
            Vector3 lightDirection = new Vector3(1.0f, -1.0f, -1.0f);
            lightDirection.Normalize();

            _effect.CurrentTechnique = _effect.Techniques["Colored"];
            _effect.Parameters["LightDirection"].SetValue(lightDirection);
            _effect.Parameters["Ambient"].SetValue(0.1f);
            _effect.Parameters["EnableLighting"].SetValue(true);
        }

        #region Generate and Calculate methods

        /// <summary>
        /// Builds the brush ring as 12 points on a unit circle in the XZ plane at 30-degree steps.
        /// The world matrix from picking scales it by SelectorScale and moves it to the hit point.
        /// </summary>
        private void GenerateSelector()
        {
            _vertexSelection = new VertexPositionColor[12];
            _vertexSelection[0] = new VertexPositionColor(new Vector3(-1, 0, 0), Color.Red);
            _vertexSelection[1] = new VertexPositionColor(new Vector3(-0.86f, 0, 0.5f), Color.Red);
            _vertexSelection[2] = new VertexPositionColor(new Vector3(-0.5f, 0, 0.86f), Color.Red);
            _vertexSelection[3] = new VertexPositionColor(new Vector3(0, 0, 1), Color.Red);
            _vertexSelection[4] = new VertexPositionColor(new Vector3(0.5f, 0, 0.86f), Color.Red);
            _vertexSelection[5] = new VertexPositionColor(new Vector3(0.86f, 0, 0.5f), Color.Red);
            _vertexSelection[6] = new VertexPositionColor(new Vector3(1, 0, 0), Color.Red);
            _vertexSelection[7] = new VertexPositionColor(new Vector3(0.86f, 0, -0.5f), Color.Red);
            _vertexSelection[8] = new VertexPositionColor(new Vector3(0.5f, 0, -0.86f), Color.Red);
            _vertexSelection[9] = new VertexPositionColor(new Vector3(0, 0, -1), Color.Red);
            _vertexSelection[10] = new VertexPositionColor(new Vector3(-0.5f, 0, -0.86f), Color.Red);
            _vertexSelection[11] = new VertexPositionColor(new Vector3(-0.86f, 0, -0.5f), Color.Red);

            // Pairs for a LineList: each segment joins neighbouring points, and the last closes
            // the loop back to point 0.
            _indicesSelection = new int[]
            {
                0,1,
                1,2,
                2,3,
                3,4,
                4,5,
                5,6,
                6,7,
                7,8,
                8,9,
                9,10,
                10,11,
                11,0,
            };
        }
        /// <summary>
        /// Replaces the whole map. Sizes are counted in chunks of 64 units, so GenerateNew(2, 2)
        /// gives 128×128 units; every height is reset to zero and the camera returns to the map
        /// centre.
        /// </summary>
        public void GenerateNew(int resolutionX, int resolutionY)
        {
            _terrainHeight = resolutionY;
            _terrainWidth = resolutionX;
            LOD2Enabled = false;

            SetUpVertices();
            SetUpIndices();
            SetUpCamera();
        }

        /// <summary>
        /// Colours the vertices in the middle half of the map on a background thread. With enable,
        /// those more than 64 units inside that box turn green and the rest of the box yellow;
        /// without it, the box returns to white. LOD2Enabled is set at once, before the thread has
        /// finished.
        /// </summary>
        public void Enable2LOD(bool enable)
        {
            // Box bounds in world units, at a quarter and three quarters of the map size; for an
            // 8-chunk-wide map, 8*64/4 = 128 and 384. The Y bounds are used negated because rows
            // run towards negative Z.
            int x1 = (_terrainWidth * 64 / 4), x2 = (_terrainWidth * 64 / 4) * 3, y1 = (_terrainHeight * 64 / 4), y2 = (_terrainHeight * 64 / 4) * 3;
            Thread update2LOD = new Thread(delegate()
            {
                for (int xx = x1; xx <= x2; xx++)
                    for (int yy = -y1; yy >= -y2; yy--)
                    {
                        Vector3 chunkPosition = GetChunkPosition(xx, yy);
                        // The inner test uses a 64-unit margin: with x bounds 128 and 384, only
                        // columns 193–319 can be green. For a 2×2 map the bounds are 32 and 96,
                        // the margin leaves no column, and the whole box is yellow.
                        bool nolod = xx > x1 + 64 && xx < x2 - 64 && (yy < -y1 - 64 && yy > -y2 + 64);

                        // The first entry is the vertex itself as (chunk index, local index, 0).
                        // The local column is xx minus the chunk's first column and the local row
                        // is -yy minus its first row, at 65 vertices per row.
                        List<Vector3> vertexPositions = new List<Vector3>() { new Vector3(chunkPosition.Z, xx - (chunkPosition.X * 64) + (-yy - (chunkPosition.Y * 64f)) * 65f, 0f) };
                        // Adds the copies of the same vertex held by the left, upper and diagonal
                        // neighbour chunks, so shared edges get the same colour.
                        vertexPositions.AddRange(GetOverlappingPoints(new Vector4(xx - (chunkPosition.X * 64f), (-yy - (chunkPosition.Y * 64f)), chunkPosition.X, chunkPosition.Y), 0f));
                        foreach (var vertexPos in vertexPositions)
                            _vertexChunks[(int)vertexPos.X][(int)vertexPos.Y].Color = enable ? nolod ? Color.Green : Color.Yellow : Color.White;
                    }

                });
            update2LOD.Start();
            LOD2Enabled = enable;
        }
        /// <summary>
        /// Fills every chunk with a flat grid at height zero: chunk (x, y) covers world X from x*64
        /// to x*64+64 and Z from -y*64 down to -(y*64+64). Each chunk has 65 vertices per side, so
        /// its last column and row sit on the same positions as the first ones of the next chunk.
        /// </summary>
        private void SetUpVertices()
        {
            _vertexChunks = new VertexPositionColorNormal[_terrainWidth * _terrainHeight][];
            for (int x = 0; x < _terrainWidth; x++)
            {
                for (int y = 0; y < _terrainHeight; y++)
                {
                    _vertexChunks[x + y * _terrainWidth] = new VertexPositionColorNormal[65 * 65];
                    for (int curx = 0; curx < 65; curx++)
                    {
                        for (int cury = 0; cury < 65; cury++)
                        {
                            // Local vertex (curx, cury) is stored at curx + cury*65; for example,
                            // chunk (1, 0), local (3, 2) is index 133 at world (67, 0, -2).
                            _vertexChunks[x + y * _terrainWidth][curx + cury * 65].Position = new Vector3(x * 64 + curx, 0, -(y * 64 + cury));
                            _vertexChunks[x + y * _terrainWidth][curx + cury * 65].Color = Color.White;
                            _vertexChunks[x + y * _terrainWidth][curx + cury * 65].Normal = new Vector3(0f);
                        }
                    }
                }
            }

        }
        /// <summary>
        /// Builds the same triangle list for each chunk: two triangles per grid square, in
        /// row-major order, 6 indices per square.
        /// </summary>
        private void SetUpIndices()
        {
            _indicesChunks = new int[_terrainWidth * _terrainHeight][];
            for (int x = 0; x < _terrainWidth; x++)
                for (int y = 0; y < _terrainHeight; y++)
                {
                    _indicesChunks[x + y * _terrainWidth] = new int[64 * 64 * 6];
                    // Running write position; it reaches 64*64*6 = 24576 after the last square,
                    // exactly the array length.
                    uint c = 0;
                    for (int yy = 0; yy < 64; yy++)
                    {
                        for (int xx = 0; xx < 64; xx++)
                        {
                            // Corner indices of square (xx, yy) in the 65-wide vertex grid; for
                            // square (0, 0) they are 0, 1, 65 and 66.
                            int upleft = xx + yy * 65;
                            int upright = (xx + 1) + yy * 65;
                            int downleft = xx + (yy + 1) * 65;
                            int downright = (xx + 1) + (yy + 1) * 65;

                            // Corner order sets the winding: reversing it flips the determinant's
                            // sign in RayIntersectTriangle for the same ray, and that test rejects
                            // a determinant that is not positive.
                            _indicesChunks[x + y * _terrainWidth][c++] = (downleft);
                            _indicesChunks[x + y * _terrainWidth][c++] = (upright);
                            _indicesChunks[x + y * _terrainWidth][c++] = (upleft);

                            _indicesChunks[x + y * _terrainWidth][c++] = (downleft);
                            _indicesChunks[x + y * _terrainWidth][c++] = (downright);
                            _indicesChunks[x + y * _terrainWidth][c++] = (upright);
                        }
                    }
                }
        }
        /// <summary>
        /// Centres the camera target on the map (half of width*64 and height*64, so (64, 0, -64)
        /// for 2×2 chunks) and resets zoom and angles. It also rebuilds the projection with a
        /// 45-degree field of view and a 1–300 depth range.
        /// </summary>
        private void SetUpCamera()
        {

            _cameraPos = new Vector3(_terrainWidth * 32, 0, -_terrainHeight * 32);
            _camViewDist = 40.0f;
            _camXrot = 0f;
            _camYrot = 0f;
            _projection = Matrix.CreatePerspectiveFieldOfView
                (
                    MathHelper.PiOver4,
                    device.Viewport.AspectRatio,
                    1,
                    300
                );
        }
        
        #region Picking things

        

        //Gamepad Thread
        private void PickGamePadTriangleThread()
        {
            // Gamepad picking aims through the window centre, where Draw puts the crosshair.
            PickTriangleThread(new Vector2(_graphics.PreferredBackBufferWidth / 2, _graphics.PreferredBackBufferHeight / 2));
        }

        //Keyboard Thread
        private void PickKeyboardTriangleThread()
        {
            // Uses the mouse state read in the latest Update.
            PickTriangleThread(new Vector2(_mouse_current.X, _mouse_current.Y));
        }

        /// <summary>
        /// Runs on its own thread, started anew by each Update. It casts a ray through the given
        /// screen point, finds where it hits the chunks around the camera, and refreshes the
        /// brush's world matrix and vertex list.
        /// </summary>
        private void PickTriangleThread(Vector2 position)
        {
            Ray cursorRay = GetMouseCursorRay(position, _projection, _camera);

            // Pick a triangle to draw the cursor on
            float minDist = 0;

            // The current chunk and its eight grid neighbours, stepping ±1 for columns and
            // ±_terrainWidth for rows; PickedTriangle skips indices outside the chunk array.
            List<int> pickChunks = new List<int> { _currentChunk - 1, _currentChunk, _currentChunk + 1, _currentChunk - _terrainWidth - 1, _currentChunk - _terrainWidth, _currentChunk - _terrainWidth + 1, _currentChunk + _terrainWidth - 1, _currentChunk + _terrainWidth, _currentChunk + _terrainWidth + 1 };
            // The brush fields are written together under the lock that Draw takes before reading
            // _selectorWorld.
            lock (_getTriangleLock)
            {
                PickedTriangle(cursorRay, ref _selectorPosition, out minDist, pickChunks);
                // set selector any distance
                _selectorWorld = Matrix.CreateScale(SelectorScale)
                     * Matrix.CreateTranslation(_selectorPosition);
                // The ring radius and the edit radius both come from the selector scale, so the
                // edited vertices are those inside the drawn ring.
                _selectorPoints = GetVerticesAround(new Vector2(_selectorPosition.X, _selectorPosition.Z), _selectorScale);
            }
        }

        /// <summary>
        /// Tests every triangle of each listed chunk against the ray and keeps the nearest hit in
        /// front of the ray origin, returning its point through intersection and its distance
        /// through distance. Returns false, leaving intersection as it was passed in, when nothing
        /// is hit.
        /// </summary>
        public bool PickedTriangle(Ray cursorRay, ref Vector3 intersection, out float distance, List<int> chunks)
        {
            distance = float.PositiveInfinity;

            float result = 0f;
            float barycentricUb = 0f;
            float barycentricVb = 0f;


            for (int i = 0; i < chunks.Count; i++)
            {
                // Chunk indices from the neighbour list can fall off either end of the array;
                // those are skipped.
                if (chunks[i] < 0 || chunks[i] >= _terrainWidth * _terrainHeight) continue;
                for (int x = 0; x < _indicesChunks[chunks[i]].Length; x += 3)
                {
                    Vector3 tri0 = _vertexChunks[chunks[i]][_indicesChunks[chunks[i]][x]].Position;
                    Vector3 tri2 = _vertexChunks[chunks[i]][_indicesChunks[chunks[i]][x + 2]].Position;
                    Vector3 tri1 = _vertexChunks[chunks[i]][_indicesChunks[chunks[i]][x + 1]].Position;

                    // The corners go in as tri0, tri2, tri1, so the returned U weights tri2 and V
                    // weights tri1, which is how the hit point is rebuilt below.
                    if (RayIntersectTriangle(cursorRay.Position, cursorRay.Direction, tri0, tri2, tri1, ref result, ref barycentricUb, ref barycentricVb))
                    {

                        // A positive distance keeps only hits ahead of the ray start; comparing
                        // with the best so far keeps the closest.
                        if (result > 0 && result < distance)
                        {
                            intersection = (barycentricUb * tri2) + (barycentricVb * tri1) + ((1 - barycentricUb - barycentricVb) * tri0);
                            distance = result;
                        }
                    }
                }
            }
            // A hit was recorded only if the distance has come down from infinity.
            return distance < float.PositiveInfinity;
        }
        /// <summary>
        /// Möller–Trumbore ray–triangle test: it computes the determinant and the two barycentric
        /// coordinates without dividing, rejects early on each range check, and scales by 1/det
        /// only once a hit is confirmed. On true, pickDistance is the distance along the ray, in
        /// world units because the ray direction is normalised.
        /// </summary>
        private bool RayIntersectTriangle(Vector3 rayPosition, Vector3 rayDirection, Vector3 tri0, Vector3 tri1, Vector3 tri2, ref float pickDistance, ref float barycentricU, ref float barycentricV)
        {
            Vector3 EdgeAB = tri1 - tri0;
            Vector3 EdgeAC = tri2 - tri0;
            Vector3 PVec = Vector3.Cross(rayDirection, EdgeAC);
            float det = Vector3.Dot(EdgeAB, PVec);

            // A determinant below the threshold means the ray is almost parallel to the triangle
            // or meets its back side, since corner order fixes the sign; both count as a miss.
            if (det < 0.0001f)
                return false;

            Vector3 TVec = rayPosition - tri0;
            barycentricU = Vector3.Dot(TVec, PVec);
            // U is still scaled by det here, so the 0–1 range test becomes 0–det.
            if (barycentricU < 0.0f || barycentricU > det)
                return false;

            Vector3 QVec = Vector3.Cross(TVec, EdgeAB);
            barycentricV = Vector3.Dot(rayDirection, QVec);
            if (barycentricV < 0.0f || barycentricU + barycentricV > det)
                return false;

            // Distance along the ray, scaled by 1/det together with U and V.
            pickDistance = Vector3.Dot(EdgeAC, QVec);
            float invDet = 1.0f / det;
            pickDistance *= invDet;
            barycentricU *= invDet;
            barycentricV *= invDet;


            return true;
        }

        /// <summary>
        /// Returns a ray starting on the near plane, so picked distances are measured from there
        /// rather than from the eye.
        /// </summary>
        public Ray GetMouseCursorRay(Vector2 screenPosition, Matrix projectionMatrix, Matrix viewMatrix)
        {
            // Create 2 positions in screenspace using the cursor position. 0 is as
            // close as possible to the camera, 1 is as far away as possible.
            Vector3 cursorScreenPosition0
                = new Vector3(screenPosition.X, screenPosition.Y, 0.0f);
            Vector3 cursorScreenPosition1
                = new Vector3(screenPosition.X, screenPosition.Y, 1.0f);

            // Use Viewport.Unproject to tell what those two screen space positions
            // would be in world space. We'll need the projection matrix and view
            // matrix, which we have saved as member variables. We also need a world
            // matrix, which can just be identity.
            Vector3 cursorWorldPosition0 = device.Viewport.Unproject(
                cursorScreenPosition0, projectionMatrix, viewMatrix, Matrix.Identity);
            Vector3 cursorWorldPosition1 = device.Viewport.Unproject(
                cursorScreenPosition1, projectionMatrix, viewMatrix, Matrix.Identity);

            // You'll need to create a ray using the near point, and the direction.
            // Remember that the direction is the difference of the two positions.
            Vector3 cursorDirection = cursorWorldPosition1 - cursorWorldPosition0;

            // Don't forget to normalize the vector!
            cursorDirection.Normalize();

            // Create a new ray using the nearPoint as the source.
            return new Ray(cursorWorldPosition0, cursorDirection);
        }
        #endregion Picking things
        #region Position calculators
        /// <summary>
        /// Maps a world X and Z to a chunk index, with rows counted along negative Z; (70, -130)
        /// gives column 70/64 = 1 and row 130/64 = 2, so index 1 + 2*width.
        /// </summary>
        private int GetChunk(int x, int y)
        {
            int chunkX = x / 64;
            int chunkY = -y / 64;
            // A column or row beyond the grid is clamped to the last one, so the camera on the far
            // edge (x = width*64) maps to the chunk at that edge.
            if (chunkX < _terrainWidth && chunkY < _terrainHeight) return chunkX + (chunkY * _terrainWidth);
            else
            {
                if (chunkX > _terrainWidth - 1) chunkX = _terrainWidth - 1;
                if (chunkY > _terrainHeight - 1) chunkY = _terrainHeight - 1;
                return chunkX + (chunkY * _terrainWidth);
            }
        }
        /// <summary>
        /// Like GetChunk, but returns (column, row, index), and instead of clamping it returns (-1,
        /// -1, -1) for points past the far edges; x = 128 on a 2-wide map gives column 2 and that
        /// marker.
        /// </summary>
        private Vector3 GetChunkPosition(int x, int y)
        {
            int chunkX = x / 64;
            int chunkY = -y / 64;
            if (chunkX < _terrainWidth && chunkY < _terrainHeight) return new Vector3(chunkX, chunkY, chunkX + (chunkY * _terrainWidth));
            else return new Vector3(-1, -1, -1);
        }
        /// <summary>
        /// Lists the other copies of a chunk vertex that lies on a shared edge. The argument packs
        /// (local column, local row, chunk column, chunk row), and each result is (chunk index,
        /// vertex index, distance parameter).
        /// </summary>
        private IEnumerable<Vector3> GetOverlappingPoints(Vector4 sourceposition, float distanceparameter)
        {
            bool hasLeftNeighbour = false;
            bool hasUpperNeighbour = false;
            int chunk = (int)sourceposition.Z + ((int)sourceposition.W * _terrainWidth);
            // Local column 0 is the same point as column 64 of the chunk to the left, so that
            // chunk's vertex 64 + row*65 is returned too.
            if (sourceposition.Z > 0 && sourceposition.X == 0)
            {
                yield return new Vector3(chunk - 1, 64 + sourceposition.Y * 65, distanceparameter);
                hasLeftNeighbour = true;
            }
            // Local row 0 matches row 64 of the chunk one grid row up (index - _terrainWidth), at
            // vertex column + 64*65.
            if (sourceposition.W > 0 && sourceposition.Y == 0)
            {
                yield return new Vector3(chunk - _terrainWidth, sourceposition.X + 64 * 65, distanceparameter);
                hasUpperNeighbour = true;
            }
            // A corner vertex is also shared with the diagonal chunk, at its last vertex 64*65 +
            // 64 = 4224.
            if (hasLeftNeighbour && hasUpperNeighbour) yield return new Vector3(chunk - (_terrainWidth + 1), 64 * 65 + 64, distanceparameter);
        }
        /// <summary>
        /// Collects every integer grid point inside a circle of the given radius around an X/Z
        /// position as (chunk index, vertex index, distance) triples, including the edge copies in
        /// neighbouring chunks.
        /// </summary>
        private List<Vector3> GetVerticesAround(Vector2 position, float radius)
        {
            List<Vector3> result = new List<Vector3>();
            // Rows step from the top of the circle's bounding box downwards; y is world Z, which
            // is zero or negative on the map.
            for (int y = (int)((position.Y) + radius); y > (position.Y) - radius; y--)
            {
                if (y > 0 || y < -_terrainHeight * 64) continue;
                for (int x = (int)((position.X) - radius); x < (position.X) + radius; x++)
                {
                    // Columns left of the map are skipped; a column at x = _terrainWidth * 64
                    // passes this test but is dropped below by the chunk check.
                    if (x < 0 || x > _terrainWidth * 64) continue;
                    // Circle test on squared normalised offsets: with radius 5 at centre (10,
                    // -10), the point (13, -13) gives 0.36 + 0.36 = 0.72 and is kept, while (14,
                    // -14) gives 1.28 and is skipped.
                    if ((Math.Pow(((y) - position.Y) / radius, 2) + Math.Pow(((x) - position.X) / radius, 2)) > 1) continue;
                    // Distance from the centre in world units, from 0 at the centre up to the
                    // radius at the rim; Update turns it into the brush falloff.
                    float distanceparameter = (float)Math.Sqrt((x - position.X) * (x - position.X) + ((y - position.Y) * (y - position.Y)));
                    Vector3 chunkpos = GetChunkPosition(x, y); //x2, y2, chunk
                    if (chunkpos.Z < 0 || chunkpos.Z >= _terrainWidth * _terrainHeight) continue;
                    // Local column and row inside the chunk; the row uses -y because world Z runs
                    // negative.
                    Vector2 local = new Vector2(x - (chunkpos.X * 64f), -y - (chunkpos.Y * 64f));
                    // The vertex index uses the same column + row*65 layout as SetUpVertices.
                    Vector3 localres = new Vector3(chunkpos.Z, local.X + local.Y * 65, distanceparameter);
                    if (localres.Y >= 0 && localres.Y < 65 * 65)
                    {
                        result.Add(localres);
                        result.AddRange(GetOverlappingPoints(new Vector4(local, chunkpos.X, chunkpos.Y), distanceparameter));
                    }
                }
            }
            return result;
        }

        #endregion
        /// <summary>
        /// Works on the square of grid points around the brush centre, reaching one unit past the
        /// brush radius on each side: for scale 5, offsets run from -6 to 6, giving 13 points per
        /// side.
        /// </summary>
        private void RecalculateNormals()
        {
            for (float i = -_selectorScale - 1; i <= _selectorScale + 1; i++)
            {
                for (float j = -_selectorScale - 1; j <= _selectorScale + 1; j++)
                {
                    int x = (int)(i + _selectorPosition.X), y = (int)(j + _selectorPosition.Z);
                    var chunk = GetChunkPosition(x, y);
                    // Points off the map are skipped: GetChunkPosition gives -1 past the far
                    // edges, and x < 0 or y > 0 truncate into chunk 0.
                    if (chunk.Z < 0 || x < 0 || y > 0) continue;
                    // This is the local vertex index inside the chunk from GetChunkPosition, with
                    // the row from the negated Z as in GetVerticesAround. It is computed the same
                    // way in all three loops.
                    int vertexpos = (x - ((int)chunk.X * 64)) + ((-y - ((int)chunk.Y * 64)) * 65);
                    // Each normal in the square is reset to zero first.
                    _vertexChunks[(int)chunk.Z][vertexpos].Normal = new Vector3(0, 0, 0);
                }
            }

            for (float i = -_selectorScale - 2; i < _selectorScale + 2; i++)
            {
                for (float j = -_selectorScale - 2; j < _selectorScale + 2; j++)
                {
                    int x = (int)(i + _selectorPosition.X), y = (int)(j + _selectorPosition.Z);
                    var chunk = GetChunkPosition(x, y);
                    if (chunk.Z < 0 || x < 0 || y > 0) continue;
                    int vertexpos = (x - ((int)chunk.X * 64)) + ((-y - ((int)chunk.Y * 64)) * 65);
                }
            }

            // The last pass scales each normal in the same square back to unit length.
            for (float i = -_selectorScale - 1; i <= _selectorScale + 1; i++)
            {
                for (float j = -_selectorScale - 1; j <= _selectorScale + 1; j++)
                {
                    int x = (int)(i + _selectorPosition.X), y = (int)(j + _selectorPosition.Z);
                    var chunk = GetChunkPosition(x, y);
                    if (chunk.Z < 0 || x < 0 || y > 0) continue;
                    int vertexpos = (x - ((int)chunk.X * 64)) + ((-y - ((int)chunk.Y * 64)) * 65);
                    _vertexChunks[(int)chunk.Z][vertexpos].Normal.Normalize();
                }
            }
        }
        #endregion Generate and Calculate methods

        #region Input, Update and Draw

        ///////////////////THESE ARE XNA DEFAULT FUNCTIONS/////////////////////////////////////////
        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            // Camera movement gathered from input this frame, in camera-relative axes; it is
            // rotated by the yaw before being added.
            Vector3 movement = new Vector3();

            // The chunk is found from the camera target before input is read, so a move this frame
            // changes the chunk only on the next one.
            _currentChunk = GetChunk((int)_cameraPos.X, (int)_cameraPos.Z);

            // Input is read only while no menu screen is open; otherwise movement stays zero and
            // the clamps below keep the camera where it is.
            if (!_screenManager.GetScreens().Any())
            {
                _allowMove = true;
                if (UseGamepad)
                {
                    _gamepad_old = _gamepad_current;
                    _gamepad_current = GamePad.GetState(PlayerIndex.One);
                    // Start and Back are tested as held rather than as new presses.
                    if (_gamepad_current.Buttons.Start == ButtonState.Pressed)
                    {
                        _screenManager.AddScreen(new MainMenu(), PlayerIndex.One);
                        _allowMove = false;
                    }
                    if (_gamepad_current.Buttons.Back == ButtonState.Pressed)
                    {
                        _screenManager.AddScreen(new Settings(), PlayerIndex.One);
                        _allowMove = false;
                    }

                    // Stick deflection below 0.01 is ignored as a dead zone; the turn rate scales
                    // with elapsed milliseconds, so speed does not depend on frame rate.
                    if (Math.Abs(_gamepad_current.ThumbSticks.Right.Y) > 0.01f)
                        _camXrot += MathHelper.ToRadians(_gamepad_current.ThumbSticks.Right.Y)
                            * 0.2f * (float)gameTime.ElapsedGameTime.TotalMilliseconds;

                    if (Math.Abs(_gamepad_current.ThumbSticks.Right.X) > 0.01f)
                        _camYrot -= MathHelper.ToRadians(_gamepad_current.ThumbSticks.Right.X)
                            * 0.1f * (float)gameTime.ElapsedGameTime.TotalMilliseconds;

                    if (_gamepad_current.Buttons.LeftShoulder == ButtonState.Pressed)
                        _camViewDist -= 0.1f * (float)gameTime.ElapsedGameTime.TotalMilliseconds;
                    else if (_gamepad_current.Buttons.RightShoulder == ButtonState.Pressed)
                        _camViewDist += 0.1f * (float)gameTime.ElapsedGameTime.TotalMilliseconds;

                    // Pan speed grows with zoom distance: full stick for 16 ms at distance 40
                    // gives 0.2 * 16 * 40 * 0.01 = 1.28 units.
                    if (Math.Abs(_gamepad_current.ThumbSticks.Left.X) > 0.01)
                        movement.X = -_gamepad_current.ThumbSticks.Left.X * 0.2f
                         * (float)gameTime.ElapsedGameTime.TotalMilliseconds * _camViewDist * 0.01f;

                    if (Math.Abs(_gamepad_current.ThumbSticks.Left.Y) > 0.01)
                        movement.Z = _gamepad_current.ThumbSticks.Left.Y * 0.2f
                         * (float)gameTime.ElapsedGameTime.TotalMilliseconds * _camViewDist * 0.01f;

                    // D-pad steps fire once per press by checking that the button was released
                    // last frame; each step of 0.5 goes through the 1–20 setter.
                    if (_gamepad_current.DPad.Up == ButtonState.Pressed
                        && _gamepad_old.DPad.Up == ButtonState.Released)
                        SelectorScale += 0.5f;

                    if (_gamepad_current.DPad.Down == ButtonState.Pressed
                        && _gamepad_old.DPad.Down == ButtonState.Released)
                        SelectorScale -= 0.5f;

                    // The left trigger raises and the right trigger lowers, with strength
                    // proportional to trigger pressure; normals around the brush are rebuilt
                    // afterwards.
                    if (_gamepad_current.Triggers.Left > 0.05f)
                    {
                        foreach (Vector3 point in _selectorPoints)
                        {
                            // point packs (chunk index, vertex index, distance from the centre).
                            // The brush centre rises at 8 units per second at full trigger, and
                            // the rim barely moves.
                            _vertexChunks[(int)point.X][(int)point.Y].Position.Y += (_selectorScale - point.Z) / _selectorScale
                                    * (

                                            _gamepad_current.Triggers.Left
                                            * (float)gameTime.ElapsedGameTime.TotalSeconds
                                            * 8
                                    );
                        }
                        RecalculateNormals();

                    }
                    else if (_gamepad_current.Triggers.Right > 0.05f)
                    {
                        foreach (Vector3 point in _selectorPoints)
                        {
                            _vertexChunks[(int)point.X][(int)point.Y].Position.Y -= (_selectorScale - point.Z) / _selectorScale
                                    * (
                                            _gamepad_current.Triggers.Right
                                            * (float)gameTime.ElapsedGameTime.TotalSeconds
                                            * 8
                                    );
                        }
                        RecalculateNormals();

                    }


                    //Thread update Selected Triangle
                    Thread updateselector = new Thread(PickGamePadTriangleThread);
                    // A new picking thread starts on every frame that reaches here, and Update
                    // does not wait for it, so the brush list used on the next frame may come from
                    // an earlier pick.
                    updateselector.Start();
                }
                else
                {
                    _keyboard_old = _keyboard_current;
                    _keyboard_current = Keyboard.GetState();
                    _mouse_old = _mouse_current;
                    _mouse_current = Mouse.GetState();

                    //Menu Open
                    if (_keyboard_current.IsKeyDown(Keys.Tab) && _keyboard_old.IsKeyUp(Keys.Tab))
                    {
                        _screenManager.AddScreen(new MainMenu(), PlayerIndex.One);
                        _allowMove = false;
                    }
                    //Settings Open
                    else if (_keyboard_current.IsKeyDown(Keys.R) && _keyboard_old.IsKeyUp(Keys.R))
                    {
                        _screenManager.AddScreen(new Settings(), PlayerIndex.One);
                        _allowMove = false;
                    }

                    // Middle-button drag rotates the camera: vertical mouse motion changes pitch
                    // and horizontal motion changes yaw, both scaled by frame time.
                    _camXrot -= _mouse_current.MiddleButton == ButtonState.Pressed ? (_mouse_old.Y - _mouse_current.Y) * (float)gameTime.ElapsedGameTime.TotalSeconds * 0.2f : 0;
                    _camYrot += _mouse_current.MiddleButton == ButtonState.Pressed ? (_mouse_old.X - _mouse_current.X) * (float)gameTime.ElapsedGameTime.TotalSeconds * 0.6f : 0;

                    // ScrollWheelValue is cumulative, so the frame's change is current minus old.
                    // With Shift held, the wheel resizes the brush below instead of zooming. A
                    // change of 120 over 16 ms zooms by 0.016 * 2.2 * 120 ≈ 4.2 units.
                    if (_keyboard_current.IsKeyUp(Keys.LeftShift))
                        _camViewDist += (float)gameTime.ElapsedGameTime.TotalSeconds * 2.2f * ((float)_mouse_current.ScrollWheelValue - _mouse_old.ScrollWheelValue);

                    // W/S and A/D use the same speed formula as the gamepad stick, scaled by the
                    // zoom distance.
                    if (_keyboard_current.IsKeyDown(Keys.W))
                        movement.Z = (float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.2f * _camViewDist * 0.01f;
                    else if (_keyboard_current.IsKeyDown(Keys.S))
                        movement.Z = -(float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.2f * _camViewDist * 0.01f;
                    if (_keyboard_current.IsKeyDown(Keys.A))
                        movement.X = (float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.2f * _camViewDist * 0.01f;
                    else if (_keyboard_current.IsKeyDown(Keys.D))
                        movement.X = -(float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.2f * _camViewDist * 0.01f;

                    if (_keyboard_current.IsKeyDown(Keys.LeftShift))
                        SelectorScale += (float)gameTime.ElapsedGameTime.TotalSeconds * ((float)_mouse_current.ScrollWheelValue - _mouse_old.ScrollWheelValue);

                    // The left button raises and the right lowers each brush vertex by (scale -
                    // distance) / scale of 8 units per second: with scale 5, a vertex 2 units out
                    // moves 0.6 * 8 * 0.016 ≈ 0.077 in a 16 ms frame.
                    if (_mouse_current.LeftButton == ButtonState.Pressed) //raisterrain
                    {
                        foreach (Vector3 point in _selectorPoints)
                        {
                            _vertexChunks[(int)point.X][(int)point.Y].Position.Y += (_selectorScale - point.Z) / _selectorScale
                            * ((float)gameTime.ElapsedGameTime.TotalSeconds * 8);
                        }
                    }
                    else if (_mouse_current.RightButton == ButtonState.Pressed) //lowerterrain
                    {
                        foreach (Vector3 point in _selectorPoints)
                        {
                            _vertexChunks[(int)point.X][(int)point.Y].Position.Y -= (_selectorScale - point.Z) / _selectorScale
                                * ((float)gameTime.ElapsedGameTime.TotalSeconds * 8);
                        }
                    }

                    //Thread update Selected Triangle
                    Thread updateselector = new Thread(PickKeyboardTriangleThread);
                    updateselector.Start();
                }
            }


            // These clamps run every frame, including while a menu is open.
            if (_camViewDist < 15f) _camViewDist = 15f;
            else if (_camViewDist > 70f) _camViewDist = 70f;
            // Pitch is held between 5 and 70 degrees so the camera always looks down at the
            // target.
            if (MathHelper.ToDegrees(_camXrot) < 5f) _camXrot = MathHelper.ToRadians(5f);
            else if (MathHelper.ToDegrees(_camXrot) > 70f) _camXrot = MathHelper.ToRadians(70f);

            // Pitch is applied before yaw, so the eye tilts about the camera's own X axis and then
            // swings around the vertical.
            Matrix cameraRotationMatrix = Matrix.CreateRotationX(_camXrot) * Matrix.CreateRotationY(_camYrot);
            // Movement uses yaw only, so W/S and A/D slide the target across the map without
            // changing its height.
            Matrix cameraMovementMatrix = Matrix.CreateRotationY(_camYrot);
            _cameraPos += Vector3.Transform(movement, cameraMovementMatrix);

            // The target is kept on the map rectangle: X from 0 to width*64, Z from -height*64 to
            // 0.
            if (_cameraPos.X < 0) _cameraPos.X = 0;
            else if (_cameraPos.X > _terrainWidth * 64) _cameraPos.X = _terrainWidth * 64;

            if (_cameraPos.Z > 0) _cameraPos.Z = 0;
            else if (_cameraPos.Z < -_terrainHeight * 64) _cameraPos.Z = -_terrainHeight * 64;

            Vector3 cameraOffsetPosition = new Vector3(0.0f, 0.0f, _camViewDist);

            // The eye sits _camViewDist units behind the target along the rotated Z axis, looking
            // at the target with Y up.
            _camera = Matrix.CreateLookAt(_cameraPos - Vector3.Transform(cameraOffsetPosition, cameraRotationMatrix), _cameraPos, Vector3.Up);
            _screenManager.Update(gameTime);

            #region Draw Selection

            // Rebuilds the list of chunks that Draw renders: a 5×5 block of offsets around the
            // current chunk, where x steps whole rows (_terrainWidth) and y steps columns, keeping
            // only indices inside the array.
            _drawnchunks.Clear();
            for (int x = -2; x <= 2; x++)
            {
                for (int y = -2; y <= 2; y++)
                {
                    int chunkpos = _currentChunk + (_terrainWidth * x) + y;
                    if (chunkpos >= 0 && chunkpos < _vertexChunks.Length)
                        _drawnchunks.Add(chunkpos);
                }
            }
            #endregion Draw Selection

            // Clicking the left stick switches to gamepad input and F4 switches back to keyboard;
            // this is checked every frame, even with a menu open.
            if (GamePad.GetState(PlayerIndex.One).Buttons.LeftStick == ButtonState.Pressed) UseGamepad = true;
            else if (Keyboard.GetState().IsKeyDown(Keys.F4)) UseGamepad = false;
            
            base.Update(gameTime);
        }
        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime)
        {

            // Clears colour and depth so each frame redraws the visible chunks from scratch.
            device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1.0f, 0);
            Wireframe();

            _effect.Parameters["View"].SetValue(_camera);
            _effect.Parameters["Projection"].SetValue(_projection);

            // Terrain vertices are already in world coordinates, so the world matrix is a zero
            // translation.
            _effect.Parameters["World"].SetValue(Matrix.CreateTranslation(0f, 0f, 0f));
            foreach (EffectPass pass in _effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // Any exception from a chunk draw ends that pass's drawing and is swallowed, so
                // the frame still draws the brush and overlay.
                try
                {
                    for (int i = 0; i < _drawnchunks.Count; i++)
                    {
                        // Each chunk is drawn from its CPU arrays, 4225 vertices and 24576 / 3 =
                        // 8192 triangles, so height edits made in Update show on the next draw.
                        device.DrawUserIndexedPrimitives<VertexPositionColorNormal>
                        (
                            PrimitiveType.TriangleList,
                            _vertexChunks[_drawnchunks[i]],
                            0,
                            _vertexChunks[_drawnchunks[i]].Length,
                            _indicesChunks[_drawnchunks[i]],
                            0,
                            _indicesChunks[_drawnchunks[i]].Length / 3,
                            VertexPositionColorNormal.VertexDeclaration
                        );
                    }
                }
                catch (Exception)
                {
                    //Do Nothing
                }
            }

            // Reapplied before the ring so the line technique and rasterizer state are set for it.
            Wireframe();
            // The picking thread may be writing the matrix at this moment, so it is read under the
            // same lock.
            lock (_getTriangleLock)
            {
                _effect.Parameters["World"].SetValue(_selectorWorld);
            }
            foreach (EffectPass pass in _effect.CurrentTechnique.Passes)
            {
                pass.Apply();

                // Draw the ring on top of the triangle
                device.DrawUserIndexedPrimitives<VertexPositionColor>
                    (
                        PrimitiveType.LineList,
                        _vertexSelection,
                        0,
                        _vertexSelection.Length,
                        _indicesSelection,
                        0,
                        _indicesSelection.Length / 2
                    );

            }
            // The overlay is drawn after the 3D passes; SpriteBatch changes device render states,
            // and Wireframe sets the rasterizer state again at the start of the next Draw.
            _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
            // The crosshair's top-left corner sits 16 pixels up and left of the window centre, the
            // point that gamepad picking aims through.
            _spriteBatch.Draw(_crosshair, new Vector2(_graphics.PreferredBackBufferWidth / 2-16, _graphics.PreferredBackBufferHeight / 2-16), Color.White);
            _spriteBatch.DrawString(_verdana, "Input Mode: " + ((UseGamepad) ? "GamePad" : "Keyboard"), new Vector2(20, 20), Color.Orange);
            _spriteBatch.End();
            
            // Menu
             if (!_allowMove)
            {
                // Menus are drawn over a darkened scene only while movement is off, which Update
                // ties to whether any screen is open.
                _screenManager.FadeBackBufferToBlack();
                _screenManager.Draw(gameTime);
            }
            
            base.Draw(gameTime);
        }
        #endregion Input, Update and Draw
    }
}
