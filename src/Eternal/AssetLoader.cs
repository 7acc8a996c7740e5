/*
 * Turns image, WAV and OBJ files from the plugin's Assets folder into Unity textures, sprites,
 * audio clips and meshes at runtime. Init must run first, because every loader builds its path
 * from the root it stores. Each public loader checks its own per-path cache, reads the file
 * (through ReadFile, or line by line for meshes), decodes it, and caches only successful results,
 * so a failed load is tried again on the next call. Image decoding goes through Jotunn's
 * AssetUtils.LoadImage, while WAV and OBJ parsing is done here by hand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Jotunn.Utils;
using UnityEngine;

namespace Eternal
{
    /// <summary>
    /// Reads the files that ship next to the plugin. Everything is decoded on the fly into Unity
    /// objects the game can use: PNG/JPG into textures and sprites, WAV into audio clips, OBJ into
    /// meshes. No asset bundles and no authoring toolchain, only the files in Assets/.
    /// </summary>
    internal static class AssetLoader
    {
        /// <summary>
        /// Looked up once by its exact signature, the float[] buffer plus a sample offset, and
        /// invoked later by ParseWav to fill each new clip.
        /// </summary>
        private static readonly MethodInfo s_setAudioData =
            typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });

        /// <summary>
        /// The four caches are keyed by the relative path exactly as the caller passes it, so two
        /// spellings of the same file produce two separate entries.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> s_textures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Sprite> s_sprites = new Dictionary<string, Sprite>();
        private static readonly Dictionary<string, AudioClip> s_clips = new Dictionary<string, AudioClip>();
        private static readonly Dictionary<string, Mesh> s_meshes = new Dictionary<string, Mesh>();

        private static string s_root;

        internal static void Init(string pluginDirectory)
        {
            // Until this runs, s_root is null and Path.Combine in ReadFile or Mesh throws, so
            // every loader depends on Init having been called first.
            s_root = Path.Combine(pluginDirectory, "Assets");
        }

        /// <summary>
        /// Textures that will be shaded. <paramref name="linear"/> keeps the bytes as they are
        /// (masks, emission); <paramref name="normalMap"/> additionally repacks them into the layout
        /// Unity's normal map decoding expects.
        /// </summary>
        internal static Texture2D Texture(string relativePath, bool linear, bool normalMap, FilterMode filter)
        {
            if (s_textures.TryGetValue(relativePath, out Texture2D cached))
            {
                return cached;
            }

            byte[] bytes = ReadFile(relativePath);
            if (bytes == null)
            {
                return null;
            }

            // The four-argument constructor gives an sRGB texture with mipmaps, which is kept as
            // the final result only when neither linear nor normalMap is requested.
            Texture2D result = new Texture2D(2, 2, TextureFormat.RGBA32, true);

            if (!AssetUtils.LoadImage(result, bytes))
            {
                Log.Error("Assets", relativePath + " is not a valid image");
                UnityEngine.Object.Destroy(result);
                return null;
            }

            Texture2D texture = result;

            if (linear || normalMap)
            {
                // A linear texture is made by copying the decoded pixels into a new texture
                // constructed with linear set to true, because the colour space is fixed at
                // construction time.
                Color32[] pixels = result.GetPixels32();
                if (normalMap)
                {
                    PackNormals(pixels);
                }

                texture = new Texture2D(result.width, result.height, TextureFormat.RGBA32, true, true);
                texture.SetPixels32(pixels);
                UnityEngine.Object.Destroy(result);
            }

            texture.name = "Eternal_" + Path.GetFileNameWithoutExtension(relativePath);
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = filter;
            texture.anisoLevel = 1;
            // Mipmaps are generated while the data is still readable, because Compress needs the
            // CPU-side pixels. The final Apply then uploads the compressed result and drops that
            // CPU copy.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            texture.Compress(highQuality: true);
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);

            s_textures[relativePath] = texture;
            Log.Info("Assets", string.Format(
                "{0}: {1}x{2} {3} {4}", relativePath, texture.width, texture.height,
                linear || normalMap ? "linear" : "sRGB", texture.format));

            return texture;
        }

        internal static Sprite Sprite(string relativePath)
        {
            // Unlike textures and clips, a cached sprite is reused only while it is still alive:
            // Unity's overloaded null check makes a destroyed sprite compare equal to null, so it
            // is loaded again.
            if (s_sprites.TryGetValue(relativePath, out Sprite cached) && cached != null)
            {
                return cached;
            }

            byte[] bytes = ReadFile(relativePath);
            if (bytes == null)
            {
                return null;
            }

            // Sprites get no mip chain and clamp at the edges. At 100 pixels per unit with a
            // centred pivot, a 256x256 image becomes a 2.56 by 2.56 unit sprite.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!AssetUtils.LoadImage(texture, bytes))
            {
                Log.Error("Assets", relativePath + " is not a valid image");
                UnityEngine.Object.Destroy(texture);
                return null;
            }

            texture.name = "Eternal_" + Path.GetFileNameWithoutExtension(relativePath);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);

            Rect rect = new Rect(0f, 0f, texture.width, texture.height);
            Sprite sprite = UnityEngine.Sprite.Create(texture, rect, new Vector2(0.5f, 0.5f), 100f);
            s_sprites[relativePath] = sprite;

            return sprite;
        }

        internal static AudioClip Clip(string relativePath)
        {
            if (s_clips.TryGetValue(relativePath, out AudioClip cached))
            {
                return cached;
            }

            byte[] bytes = ReadFile(relativePath);
            if (bytes == null)
            {
                return null;
            }

            // Any parse exception is logged and turned into null. Nothing is cached on failure, so
            // a bad file is read and logged again on every request.
            try
            {
                AudioClip clip = ParseWav(Path.GetFileNameWithoutExtension(relativePath), bytes);
                s_clips[relativePath] = clip;
                Log.Info("Assets", string.Format(
                    "{0}: {1:0.00} s, {2} ch, {3} Hz", relativePath, clip.length, clip.channels, clip.frequency));
                return clip;
            }
            catch (Exception exception)
            {
                Log.Error("Assets", relativePath + " could not be read: " + exception.Message);
                return null;
            }
        }

        internal static Mesh Mesh(string relativePath)
        {
            if (s_meshes.TryGetValue(relativePath, out Mesh cached) && cached != null)
            {
                return cached;
            }

            // Meshes are read as text lines rather than bytes, so this repeats ReadFile's
            // missing-file check instead of calling it.
            string path = Path.Combine(s_root, relativePath);
            if (!File.Exists(path))
            {
                Log.Error("Assets", "missing file " + path);
                return null;
            }

            try
            {
                Mesh mesh = ParseObj(Path.GetFileNameWithoutExtension(relativePath), File.ReadAllLines(path));
                s_meshes[relativePath] = mesh;
                Log.Info("Assets", string.Format("{0}: {1} vertices, {2} triangles", relativePath, mesh.vertexCount, mesh.triangles.Length / 3));
                return mesh;
            }
            catch (Exception exception)
            {
                Log.Error("Assets", relativePath + " could not be read: " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Quads and larger n-gons get fanned into triangles. Each distinct face corner becomes its
        /// own vertex so it carries its own UV and normal.
        /// </summary>
        private static Mesh ParseObj(string name, string[] lines)
        {
            // Positions, UVs and normals are first collected as they appear in the file. The out
            // lists then hold one vertex per distinct corner token, indexed in step with each
            // other.
            List<Vector3> positions = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Vector3> normals = new List<Vector3>();

            List<Vector3> outPos = new List<Vector3>();
            List<Vector2> outUvs = new List<Vector2>();
            List<Vector3> outNormals = new List<Vector3>();
            List<int> outTriangles = new List<int>();
            // Keys are the raw corner text, such as "3/5/2". Faces that repeat a token share one
            // vertex, while the same position with a different UV or normal becomes a new vertex.
            Dictionary<string, int> corners = new Dictionary<string, int>();
            List<int> face = new List<int>();

            char[] separators = { ' ', '\t' };

            foreach (string raw in lines)
            {
                string[] token = raw.Trim().Split(separators, StringSplitOptions.RemoveEmptyEntries);
                if (token.Length == 0)
                {
                    continue;
                }

                // Only v, vt, vn and f records are used. Comments, groups, objects and material
                // lines fall through the switch untouched.
                switch (token[0])
                {
                    case "v":
                        positions.Add(new Vector3(Number(token[1]), Number(token[2]), Number(token[3])));
                        break;

                    case "vt":
                        uvs.Add(new Vector2(Number(token[1]), Number(token[2])));
                        break;

                    case "vn":
                        normals.Add(new Vector3(Number(token[1]), Number(token[2]), Number(token[3])));
                        break;

                    case "f":
                        face.Clear();
                        for (int i = 1; i < token.Length; i++)
                        {
                            if (!corners.TryGetValue(token[i], out int index))
                            {
                                string[] indices = token[i].Split('/');
                                index = outPos.Count;
                                // OBJ indices count from 1, hence the minus one. A corner "4" or
                                // "4//2" has no UV and gets zero, and one without a normal gets
                                // straight up.
                                outPos.Add(positions[int.Parse(indices[0], CultureInfo.InvariantCulture) - 1]);
                                outUvs.Add(indices.Length > 1 && indices[1].Length > 0
                                    ? uvs[int.Parse(indices[1], CultureInfo.InvariantCulture) - 1]
                                    : Vector2.zero);
                                outNormals.Add(indices.Length > 2 && indices[2].Length > 0
                                    ? normals[int.Parse(indices[2], CultureInfo.InvariantCulture) - 1]
                                    : Vector3.up);
                                corners[token[i]] = index;
                            }

                            face.Add(index);
                        }

                        // A fan from the first corner: a face of corners a, b, c, d gives the
                        // triangles (a, b, c) and (a, c, d). Faces with fewer than three corners
                        // add nothing.
                        for (int i = 1; i + 1 < face.Count; i++)
                        {
                            outTriangles.Add(face[0]);
                            outTriangles.Add(face[i]);
                            outTriangles.Add(face[i + 1]);
                        }

                        break;
                }
            }

            // The file must yield at least one triangle. The exception is caught in Mesh, which
            // logs it and returns null.
            if (outTriangles.Count == 0)
            {
                throw new InvalidDataException("no faces");
            }

            // Object initialiser assignments run in order. The index format is therefore set
            // before vertices and triangles, so meshes with more than 65000 vertices get 32-bit
            // indices before the data arrives.
            Mesh mesh = new Mesh
            {
                name = name,
                indexFormat = outPos.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16,
                vertices = outPos.ToArray(),
                uv = outUvs.ToArray(),
                normals = outNormals.ToArray(),
                triangles = outTriangles.ToArray()
            };
            mesh.RecalculateBounds();
            // Tangents are computed from the UVs and normals just assigned, giving normal-mapped
            // materials something to work with.
            mesh.RecalculateTangents();

            return mesh;
        }

        private static float Number(string text)
        {
            // The invariant culture makes "1.5" parse as one and a half whatever the system locale
            // is, and NumberStyles.Float also accepts exponents such as 1e-3.
            return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static byte[] ReadFile(string relativePath)
        {
            string path = Path.Combine(s_root, relativePath);
            if (!File.Exists(path))
            {
                Log.Error("Assets", "missing file " + path);
                return null;
            }

            return File.ReadAllBytes(path);
        }

        private static void PackNormals(Color32[] pixels)
        {
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 p = pixels[i];
                // Red moves into alpha and green fills both green and blue, with red set to full.
                // For example, (10, 200, b, a) becomes (255, 200, 200, 10), and the original blue
                // and alpha are discarded.
                pixels[i] = new Color32(255, p.g, p.g, p.r);
            }
        }

        private static AudioClip ParseWav(string name, byte[] data)
        {
            // The first 12 bytes are the RIFF header: the tag, the overall size, and the WAVE tag.
            // Chunks start right after them.
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
            {
                throw new InvalidDataException("not a RIFF/WAVE file");
            }

            int channels = 0;
            int sampleRate = 0;
            int bitsPerSample = 0;
            int dataOffset = -1;
            int dataLength = 0;

            int offset = 12;
            // Each chunk is a 4-byte id, a 4-byte size and a body. Unknown chunks are skipped by
            // their size, and a later fmt or data chunk overwrites an earlier one.
            while (offset + 8 <= data.Length)
            {
                string id = Encoding.ASCII.GetString(data, offset, 4);
                int size = BitConverter.ToInt32(data, offset + 4);
                int body = offset + 8;

                if (id == "fmt ")
                {
                    // In the fmt body, offset 0 holds the format tag (1 is plain PCM), offset 2
                    // the channel count, offset 4 the sample rate and offset 14 the bits per
                    // sample.
                    int format = BitConverter.ToInt16(data, body);
                    if (format != 1)
                    {
                        throw new InvalidDataException("only uncompressed PCM is supported");
                    }

                    channels = BitConverter.ToInt16(data, body + 2);
                    sampleRate = BitConverter.ToInt32(data, body + 4);
                    bitsPerSample = BitConverter.ToInt16(data, body + 14);
                }
                else if (id == "data")
                {
                    dataOffset = body;
                    // Clamped to the bytes actually present, so a size field claiming more than
                    // the file holds still reads only what exists.
                    dataLength = Math.Min(size, data.Length - body);
                }

                // Chunk bodies are padded to an even length: a size of 15 moves the offset to body
                // + 16.
                offset = body + size + (size & 1);
            }

            if (bitsPerSample != 16 || channels < 1 || sampleRate <= 0 || dataOffset < 0)
            {
                throw new InvalidDataException($"expected 16-bit PCM, got {bitsPerSample} bit, {channels} channels");
            }

            int sampleCount = dataLength / 2;
            float[] samples = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                // Dividing by 32768 maps -32768 to exactly -1 and 32767 to just under 1.
                samples[i] = BitConverter.ToInt16(data, dataOffset + i * 2) / 32768f;
            }

            // The sample count is the total of interleaved values, so length is given in frames.
            // For example, 88200 bytes of stereo data give 44100 samples and 22050 frames.
            // Streaming is off, so the whole buffer is set at once.
            AudioClip clip = AudioClip.Create(name, sampleCount / channels, channels, sampleRate, false);
            s_setAudioData.Invoke(clip, new object[] { samples, 0 });

            return clip;
        }
    }
}
