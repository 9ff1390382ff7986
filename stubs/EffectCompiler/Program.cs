// Stand-in for MonoGame's effect compiler (mgfxc), which needs Windows' shader compiler and
// cannot run here. It reads an effect written in GLSL (see src/Content/HeightmapShader.glsl for
// the pragmas it takes) and writes the compiled-effect .xnb that MonoGame 3.8.3 reads on DesktopGL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace EffectCompiler
{
    /// <summary>
    /// One effect parameter: a uniform that the game sets by name.
    /// </summary>
    class Parameter
    {
        public string Name;
        public string Type;
    }

    /// <summary>
    /// One vertex or pixel shader and the constant buffer slots of its parameters.
    /// </summary>
    class Shader
    {
        public string Name;
        public bool IsVertexShader;
        public List<string> Lines = new List<string>();
        public StringBuilder Glsl = new StringBuilder();
        public List<KeyValuePair<int, int>> ParameterSlots = new List<KeyValuePair<int, int>>();
        public int SlotCount;
        public List<Match> Attributes = new List<Match>();
        public int ConstantBuffer = -1;
    }

    static class Program
    {
        /// <summary>
        /// VertexElementUsage in the order of its values.
        /// </summary>
        static readonly string[] Usages = { "Position", "Color", "TextureCoordinate", "Normal", "Binormal", "Tangent",
            "BlendIndices", "BlendWeight", "Depth", "Fog", "PointSize", "Sample", "TessellateFactor" };

        static readonly Regex UniformLine = new Regex(@"^\s*uniform\s+(mat4|vec3|float|bool)\s+(\w+)\s*;");
        static readonly Regex AttributeLine = new Regex(@"^\s*attribute\s+\w+\s+([A-Za-z]+)(\d+)\s*;");

        /// <summary>
        /// This takes exactly two paths and writes a whole .xnb by itself. MonoGame's mgfxc instead
        /// reads an HLSL .fx file, accepts options such as /Profile and /Debug, and writes the bare
        /// compiled effect, which the content pipeline then wraps in an .xnb.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: EffectCompiler <effect.glsl> <output.xnb>");
                return 1;
            }

            List<string[]> techniques = new List<string[]>();
            List<Shader> shaders = new List<Shader>();
            Shader current = null;
            foreach (string line in File.ReadAllLines(args[0]))
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 5 && words[0] == "#pragma" && words[1] == "technique")
                    techniques.Add(words);
                else if (words.Length == 3 && words[0] == "#pragma" && (words[1] == "vertex" || words[1] == "pixel"))
                {
                    current = new Shader { Name = words[2], IsVertexShader = words[1] == "vertex" };
                    shaders.Add(current);
                }
                else if (current != null)
                    current.Lines.Add(line);
            }

            List<Parameter> parameters = new List<Parameter>();
            foreach (Shader shader in shaders)
                Translate(shader, parameters);

            byte[] effect = WriteEffect(techniques, shaders, parameters);
            File.WriteAllBytes(args[1], WriteXnb(effect));
            return 0;
        }

        /// <summary>
        /// Turns each parameter uniform into a macro over the shader's vec4 constant buffer, which
        /// is how MonoGame's OpenGL backend uploads parameters, and collects the attributes.
        /// </summary>
        static void Translate(Shader shader, List<Parameter> parameters)
        {
            string buffer = (shader.IsVertexShader ? "vs" : "ps") + "_uniforms_vec4";
            StringBuilder body = new StringBuilder();
            foreach (string line in shader.Lines)
            {
                Match uniform = UniformLine.Match(line);
                Match attribute = AttributeLine.Match(line);
                if (uniform.Success)
                {
                    string type = uniform.Groups[1].Value, name = uniform.Groups[2].Value;
                    int index = parameters.FindIndex(p => p.Name == name);
                    if (index < 0)
                    {
                        index = parameters.Count;
                        parameters.Add(new Parameter { Name = name, Type = type });
                    }
                    int slot = shader.SlotCount;
                    shader.ParameterSlots.Add(new KeyValuePair<int, int>(index, slot));
                    shader.SlotCount += type == "mat4" ? 4 : 1;
                    string value;
                    if (type == "mat4")
                        value = string.Format("mat4({0}[{1}], {0}[{2}], {0}[{3}], {0}[{4}])", buffer, slot, slot + 1, slot + 2, slot + 3);
                    else if (type == "vec3")
                        value = buffer + "[" + slot + "].xyz";
                    else if (type == "float")
                        value = buffer + "[" + slot + "].x";
                    else
                        value = "(" + buffer + "[" + slot + "].x != 0.0)";
                    body.AppendLine("#define " + name + " " + value);
                    continue;
                }
                if (attribute.Success)
                {
                    if (Array.IndexOf(Usages, attribute.Groups[1].Value) < 0)
                        throw new InvalidDataException("Unknown attribute usage in: " + line);
                    shader.Attributes.Add(attribute);
                }
                body.AppendLine(line);
            }

            shader.Glsl.AppendLine("#version 110");
            if (shader.SlotCount > 0)
                shader.Glsl.AppendLine("uniform vec4 " + buffer + "[" + shader.SlotCount + "];");
            shader.Glsl.Append(body);
        }

        /// <summary>
        /// The MGFX effect code: constant buffers, shaders, parameters, techniques.
        /// </summary>
        static byte[] WriteEffect(List<string[]> techniques, List<Shader> shaders, List<Parameter> parameters)
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(body);

            int bufferCount = 0;
            foreach (Shader shader in shaders)
                if (shader.SlotCount > 0)
                    shader.ConstantBuffer = bufferCount++;
            writer.Write(bufferCount);
            foreach (Shader shader in shaders)
            {
                if (shader.ConstantBuffer < 0)
                    continue;
                writer.Write((shader.IsVertexShader ? "vs" : "ps") + "_uniforms_vec4");
                writer.Write((short)(shader.SlotCount * 16));
                writer.Write(shader.ParameterSlots.Count);
                foreach (KeyValuePair<int, int> parameterSlot in shader.ParameterSlots)
                {
                    writer.Write(parameterSlot.Key);
                    writer.Write((ushort)(parameterSlot.Value * 16));
                }
            }

            writer.Write(shaders.Count);
            foreach (Shader shader in shaders)
            {
                byte[] glsl = Encoding.ASCII.GetBytes(shader.Glsl.ToString());
                writer.Write(shader.IsVertexShader);
                writer.Write(glsl.Length);
                writer.Write(glsl);
                writer.Write((byte)0);
                if (shader.ConstantBuffer < 0)
                    writer.Write((byte)0);
                else
                {
                    writer.Write((byte)1);
                    writer.Write((byte)shader.ConstantBuffer);
                }
                writer.Write((byte)shader.Attributes.Count);
                foreach (Match attribute in shader.Attributes)
                {
                    writer.Write(attribute.Groups[1].Value + attribute.Groups[2].Value);
                    writer.Write((byte)Array.IndexOf(Usages, attribute.Groups[1].Value));
                    writer.Write(byte.Parse(attribute.Groups[2].Value));
                    writer.Write((short)0);
                }
            }

            writer.Write(parameters.Count);
            foreach (Parameter parameter in parameters)
            {
                // EffectParameterClass Scalar 0, Vector 1, Matrix 2; EffectParameterType Bool 1, Single 3.
                byte rows = (byte)(parameter.Type == "mat4" ? 4 : 1);
                byte columns = (byte)(parameter.Type == "mat4" ? 4 : parameter.Type == "vec3" ? 3 : 1);
                writer.Write((byte)(parameter.Type == "mat4" ? 2 : parameter.Type == "vec3" ? 1 : 0));
                writer.Write((byte)(parameter.Type == "bool" ? 1 : 3));
                writer.Write(parameter.Name);
                writer.Write("");
                writer.Write(0);
                writer.Write(rows);
                writer.Write(columns);
                writer.Write(0);
                writer.Write(0);
                for (int i = 0; i < rows * columns; i++)
                    writer.Write(0f);
            }

            writer.Write(techniques.Count);
            foreach (string[] technique in techniques)
            {
                writer.Write(technique[2]);
                writer.Write(0);
                // Every technique gets one pass named P0, with no blend, depth-stencil or
                // rasterizer state. mgfxc writes each pass of the .fx technique under its own
                // name, together with any states that pass sets.
                writer.Write(1);
                writer.Write("P0");
                writer.Write(0);
                writer.Write(shaders.FindIndex(s => s.Name == technique[3] && s.IsVertexShader));
                writer.Write(shaders.FindIndex(s => s.Name == technique[4] && !s.IsVertexShader));
                writer.Write(false);
                writer.Write(false);
                writer.Write(false);
            }
            writer.Write(Encoding.ASCII.GetBytes("MGFX"));
            byte[] code = body.ToArray();

            MemoryStream effect = new MemoryStream();
            BinaryWriter header = new BinaryWriter(effect);
            header.Write(Encoding.ASCII.GetBytes("MGFX"));
            header.Write((byte)10);
            header.Write((byte)0);
            header.Write(Hash(code));
            header.Write(code);
            return effect.ToArray();
        }

        /// <summary>
        /// An uncompressed DesktopGL .xnb holding the effect for MonoGame's EffectReader.
        /// </summary>
        static byte[] WriteXnb(byte[] effect)
        {
            MemoryStream content = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(content);
            writer.Write7BitEncodedInt(1);
            writer.Write("Microsoft.Xna.Framework.Content.EffectReader");
            writer.Write(0);
            writer.Write7BitEncodedInt(0);
            writer.Write7BitEncodedInt(1);
            writer.Write(effect.Length);
            writer.Write(effect);

            MemoryStream xnb = new MemoryStream();
            BinaryWriter header = new BinaryWriter(xnb);
            header.Write(Encoding.ASCII.GetBytes("XNBd"));
            header.Write((byte)5);
            header.Write((byte)0);
            header.Write((int)(10 + content.Length));
            content.WriteTo(xnb);
            return xnb.ToArray();
        }

        /// <summary>
        /// FNV-1a over the effect code, as the key MonoGame caches the effect under.
        /// </summary>
        static int Hash(byte[] code)
        {
            uint hash = 2166136261;
            foreach (byte b in code)
                hash = (hash ^ b) * 16777619;
            return (int)hash;
        }
    }
}
