using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace KisameSurvivor.Data
{
    /// <summary>
    /// A skinned model: bones in pack order (weights and bindposes index into it) and its
    /// submeshes.
    /// </summary>
    public sealed class KisameModelPack
    {
        public string[] BoneNames;
        public int[] ParentIndex;
        public Vector3[] RestPos;
        public Quaternion[] RestRot;
        public Vector3[] RestScale;
        public Matrix4x4[] Bindposes;
        public List<KisameSubmesh> Submeshes;

        /// <summary>
        /// The file is gzip'd and little-endian: magic "GM01", Int32 bone count, then per bone a
        /// name, Int32 parent index (-1 for none), rest position (3 floats), rest rotation (x, y,
        /// z, w), rest scale (3 floats) and bindpose (16 floats, row by row: m00, m01, m02, m03,
        /// m10, ...); then Int32 submesh count, and per submesh a name, Int32 vertex count, Int32
        /// index count, a colour byte (1 when colours follow, 0 when not), positions (3 floats),
        /// normals (3 floats), UVs (2 floats), weights (4 Int32 bone indices then 4 float
        /// weights), colours (4 bytes RGBA, only with the colour byte) and Int32 triangle indices.
        /// Strings carry a UInt16 byte-length prefix and are UTF-8.
        /// </summary>
        public static KisameModelPack Load(string path)
        {
            using (BinaryReader br = PackReader.Open(path, "GM01"))
            {
                int n = br.ReadInt32();
                var p = new KisameModelPack
                {
                    BoneNames = new string[n], ParentIndex = new int[n], RestPos = new Vector3[n],
                    RestRot = new Quaternion[n], RestScale = new Vector3[n], Bindposes = new Matrix4x4[n],
                };
                for (int i = 0; i < n; i++)
                {
                    p.BoneNames[i] = PackReader.Str(br);
                    p.ParentIndex[i] = br.ReadInt32();
                    p.RestPos[i] = PackReader.Vec3(br);
                    p.RestRot[i] = new Quaternion(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    p.RestScale[i] = PackReader.Vec3(br);
                    // Initializers run in order, so the fields take the floats row by row.
                    p.Bindposes[i] = new Matrix4x4
                    {
                        m00 = br.ReadSingle(), m01 = br.ReadSingle(), m02 = br.ReadSingle(), m03 = br.ReadSingle(),
                        m10 = br.ReadSingle(), m11 = br.ReadSingle(), m12 = br.ReadSingle(), m13 = br.ReadSingle(),
                        m20 = br.ReadSingle(), m21 = br.ReadSingle(), m22 = br.ReadSingle(), m23 = br.ReadSingle(),
                        m30 = br.ReadSingle(), m31 = br.ReadSingle(), m32 = br.ReadSingle(), m33 = br.ReadSingle(),
                    };
                }
                int sc = br.ReadInt32();
                p.Submeshes = new List<KisameSubmesh>(sc);
                for (int s = 0; s < sc; s++)
                {
                    var sub = new KisameSubmesh { Name = PackReader.Str(br) };
                    int vc = br.ReadInt32(), ic = br.ReadInt32();
                    bool colors = br.ReadByte() != 0;
                    sub.Vertices = new Vector3[vc]; sub.Normals = new Vector3[vc];
                    sub.UVs = new Vector2[vc]; sub.Weights = new BoneWeight[vc];
                    for (int i = 0; i < vc; i++) sub.Vertices[i] = PackReader.Vec3(br);
                    for (int i = 0; i < vc; i++) sub.Normals[i] = PackReader.Vec3(br);
                    for (int i = 0; i < vc; i++) sub.UVs[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                    for (int i = 0; i < vc; i++)
                    {
                        sub.Weights[i] = new BoneWeight
                        {
                            boneIndex0 = br.ReadInt32(), boneIndex1 = br.ReadInt32(), boneIndex2 = br.ReadInt32(), boneIndex3 = br.ReadInt32(),
                            weight0 = br.ReadSingle(), weight1 = br.ReadSingle(), weight2 = br.ReadSingle(), weight3 = br.ReadSingle(),
                        };
                    }
                    if (colors)
                    {
                        sub.Colors = new Color32[vc];
                        for (int i = 0; i < vc; i++) sub.Colors[i] = new Color32(br.ReadByte(), br.ReadByte(), br.ReadByte(), br.ReadByte());
                    }
                    sub.Triangles = new int[ic];
                    for (int i = 0; i < ic; i++) sub.Triangles[i] = br.ReadInt32();
                    p.Submeshes.Add(sub);
                }
                return p;
            }
        }
    }

    public sealed class KisameSubmesh
    {
        public string Name;
        public Vector3[] Vertices;
        public Vector3[] Normals;
        public Vector2[] UVs;
        public BoneWeight[] Weights;
        /// <summary>Null when the pack has no colours for this submesh.</summary>
        public Color32[] Colors;
        public int[] Triangles;
    }

    /// <summary>Reading shared by the model and clip packs.</summary>
    static class PackReader
    {
        /// <summary>
        /// Unzips the whole file and checks its magic. A file cut short throws
        /// EndOfStreamException on the first read past its end.
        /// </summary>
        internal static BinaryReader Open(string path, string magic)
        {
            var ms = new MemoryStream();
            using (var gz = new GZipStream(File.OpenRead(path), CompressionMode.Decompress)) gz.CopyTo(ms);
            ms.Position = 0;
            var br = new BinaryReader(ms);
            if (Encoding.ASCII.GetString(br.ReadBytes(4)) != magic)
                throw new InvalidDataException($"{Path.GetFileName(path)}: not a {magic} pack");
            return br;
        }

        internal static string Str(BinaryReader br)
        {
            int len = br.ReadUInt16();
            byte[] b = br.ReadBytes(len);
            // ReadBytes comes back short at the end of the stream instead of throwing.
            if (b.Length < len) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(b);
        }

        internal static Vector3 Vec3(BinaryReader br) => new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());

        internal static float[] Floats(BinaryReader br, int n)
        {
            var f = new float[n];
            for (int i = 0; i < n; i++) f[i] = br.ReadSingle();
            return f;
        }
    }
}
