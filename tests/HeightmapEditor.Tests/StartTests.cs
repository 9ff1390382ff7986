/*
 * Checks what the editor held in its first frame, using the start state that the fixture recorded
 * before any test ran, so it holds no matter which tests ran first.
 */
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Heightmap_Editor.Menu.Screens;
using Xunit;

namespace Heightmap_Editor.Tests
{
    [Collection("Editor")]
    public class StartTests
    {
        readonly EditorFixture _fixture;

        public StartTests(EditorFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void StartsWithTheMapTheMainMenuAndTheEffect()
        {
            Assert.Equal(2, _fixture.StartWidth);
            Assert.Equal(2, _fixture.StartHeight);
            Assert.Equal(4, _fixture.StartChunks.Length);
            // Each chunk holds 65 by 65 vertices.
            Assert.All(_fixture.StartChunks, chunk => Assert.Equal(65 * 65, chunk.Length));
            Assert.IsType<MainMenu>(Assert.Single(_fixture.StartScreens));

            // Content is loaded on the game thread.
            Effect effect = _fixture.Invoke(() => _fixture.Editor.Content.Load<Effect>("HeightmapShader"));
            Assert.Equal(new[] { "ColoredNoShading", "Colored" }, effect.Techniques.Select(t => t.Name));
        }
    }
}
