using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Collections.Generic;

namespace Mods {
    /// <summary>
    /// Converts a binary LTB model into LTA text. Both streams must be seekable, and the output is
    /// rewound to 0.
    /// </summary>
    public static class LtbDecoder {
        private enum Type { Model = 1, Version = 9 } // LTB header: D3D model file, version 9
        private enum Mesh { Rigid = 4, Skeletal = 5, VertexAnimated = 6, Null = 7 }
        private enum Compression { None = 0, Relevant = 1, Relevant16 = 2, RelevantRot16 = 3 }
        private static readonly Encoding latin1 = Encoding.GetEncoding(28591); // names pass through byte for byte

        private class Node { public string name; public byte flags; public float[] matrix; public List<Node> children = new List<Node>(); }
        private class Lod {
            public string name; public uint[] textures; public uint style; public sbyte priority;
            public List<float[]> vertices = new List<float[]>(), normals = new List<float[]>(), uvs = new List<float[]>(), blends = new List<float[]>();
            public int[][] bones; public uint[] map; public ushort[] tris;
        }
        private class Piece { public string name; public float[] dists; public Lod[] lods; }
        private class Socket { public uint parent; public string name; public float[] quat, pos, scale; }
        private class Anim { public string name; public float[] dims; public uint interp; public uint[] times; public string[] cmds; public float[][][] pos, rot; }

        public static bool ltb2lta(this Stream sin, Stream sout) {
            bool r = false;
            BinaryReader reader = new BinaryReader(sin, latin1);
            reader.BaseStream.Seek(0, SeekOrigin.Begin);
            // Only input of at least 24 bytes whose first two UInt16 values are 1 and 9 is
            // converted; anything else returns false and leaves sout untouched.
            if (sin.Length >= 24 && reader.ReadUInt16() == (ushort)Type.Model && reader.ReadUInt16() == (ushort)Type.Version) {
                reader.BaseStream.Seek(20, SeekOrigin.Begin);
                int version = reader.ReadInt32();
                reader.ReadBytes(15 * 4); // allocation counts: keyframes, anims, nodes, pieces, child models, tris, verts, weights, LODs, sockets, weight sets, strings, string lengths, vertex and anim data sizes
                string command = reader.str();
                reader.ReadSingle(); // internal radius
                uint obbs = reader.ReadUInt32();
                // OBB records are 68 bytes when version is above 23, otherwise 64.
                reader.ReadBytes((int)obbs * (version > 23 ? 68 : 64)); // position, size, 3 basis vectors, node (and radius)

                // Sections are read strictly in stream order; each reader must consume exactly its
                // record, or every later field shifts.
                Piece[] pieces = new Piece[reader.ReadUInt32()];
                for (int i = 0; i < pieces.Length; i++) { pieces[i] = reader.piece(); }
                List<Node> nodes = new List<Node>();
                // Nodes are collected depth first, each parent before its children; socket parents
                // and animation tracks index this order.
                Node root = reader.node(nodes);
                var weightsets = new List<KeyValuePair<string, float[]>>();
                for (uint i = reader.ReadUInt32(); i > 0; i--) { weightsets.Add(new KeyValuePair<string, float[]>(reader.str(), reader.floats((int)reader.ReadUInt32()))); }
                var childmodels = new List<string>();
                // A count of N yields N - 1 names, and 0 or 1 yields none.
                for (uint i = reader.ReadUInt32(); i > 1; i--) { childmodels.Add(reader.str()); } // the first child model is the model itself
                Anim[] anims = new Anim[reader.ReadUInt32()];
                // Animations hold one track per node, so the tree has to be read first.
                for (int i = 0; i < anims.Length; i++) { anims[i] = reader.anim(nodes.Count); }
                Socket[] sockets = new Socket[reader.ReadUInt32()];
                for (int i = 0; i < sockets.Length; i++) {
                    sockets[i] = new Socket { parent = reader.ReadUInt32(), name = reader.str(), quat = reader.floats(4), pos = reader.floats(3), scale = reader.floats(3) };
                }

                Lta w = new Lta(sout);
                // lt-model-0 stays open until the final close, so the hierarchy, shapes and
                // animsets nest inside it. Every open needs a matching close.
                w.open("lt-model-0").open("on-load-cmds").open("");
                if (command.Length > 0) { w.line("(command-string " + q(command) + ")"); }
                w.open("anim-bindings").open("");
                foreach (Anim a in anims) {
                    w.open("anim-binding").line("(name " + q(a.name) + ")").line("(dims " + vec(a.dims) + ")").line("(translation (0.000000 0.000000 0.000000))").line("(interp-time " + a.interp + ")").close();
                }
                w.close().close().open("set-node-flags").open("");
                foreach (Node n in nodes) { w.line("(" + q(n.name) + " " + n.flags + ")"); }
                w.close().close().open("lod-groups").open("");
                foreach (Piece p in pieces) {
                    w.open("create-lod-group " + q(p.name)).line("(lod-dists " + vec(p.dists) + ")").line("(shapes (" + string.Join(" ", p.lods.Select(x => q(x.name))) + "))").close();
                }
                w.close().close().open("add-sockets");
                foreach (Socket k in sockets) {
                    // A parent index beyond the node list throws.
                    w.open("socket " + q(k.name)).line("(parent " + q(nodes[(int)k.parent].name) + ")");
                    w.line("(pos " + vec(k.pos) + ")").line("(quat " + vec(k.quat) + ")").line("(scale " + vec(k.scale) + ")").close();
                }
                w.close().open("add-childmodels").open("");
                foreach (string c in childmodels) { w.line("(child-model (filename " + q(c) + "))"); }
                w.close().close().open("anim-weightsets").open("");
                foreach (var s in weightsets) { w.line("(anim-weightset (name " + q(s.Key) + ") (weights " + vec(s.Value) + "))"); }
                w.close().close().close().close();

                w.open("hierarchy").open("children").open("");
                w.transform(root, null);
                w.close().close().close();

                foreach (Lod l in pieces.SelectMany(x => x.lods)) {
                    w.open("shape " + q(l.name)).open("geometry").open("mesh " + q(l.name));
                    w.list("vertex", l.vertices).list("normals", l.normals).list("uvs", l.uvs);
                    string tris = string.Join(" ", l.tris);
                    // tex-fs repeats the triangle indices because there is one UV per vertex.
                    w.line("(tex-fs (" + tris + "))").line("(tri-fs (" + tris + "))").close().close();
                    w.line("(texture-indices (" + string.Join(" ", l.textures) + "))").line("(renderstyle-index " + l.style + ")").line("(render-priority " + l.priority + ")").close();
                    // Only Null meshes have no bone array. Rigid and vertex-animated meshes still
                    // get a deformer that binds each vertex fully to the single node index read
                    // for the piece.
                    if (l.bones == null) { continue; }
                    w.open("add-deformer").open("skel-deformer").line("(target " + q(l.name) + ")");
                    w.line("(influences (" + string.Join(" ", nodes.Select(x => q(x.name))) + "))").open("weightsets").open("");
                    for (int v = 0; v < l.bones.Length; v++) {
                        // Vertices store one weight fewer than their bones, and the last is 1
                        // minus the sum: weights 0.7 and 0.2 with three bones give 0.7, 0.2, 0.1.
                        // A one-bone vertex with no weights gets 1. Zero weights are left out.
                        float[] b = l.blends.Count > v ? l.blends[v] : new float[0];
                        StringBuilder sb = new StringBuilder("(");
                        for (int k = 0; k <= b.Length && k < l.bones[v].Length; k++) {
                            float weight = k < b.Length ? b[k] : 1 - b.Sum();
                            // When map is set, bone indices are looked up through it.
                            if (weight > 0) { sb.Append((sb.Length > 1 ? " " : "") + (l.map != null ? l.map[l.bones[v][k]] : (uint)l.bones[v][k]) + " " + f(weight)); }
                        }
                        w.line(sb.Append(")").ToString());
                    }
                    w.close().close().close().close();
                }

                foreach (Anim a in anims) {
                    w.open("animset " + q(a.name)).open("keyframe").open("keyframe");
                    w.line("(times (" + string.Join(" ", a.times) + "))").line("(values (" + string.Join(" ", a.cmds.Select(q)) + "))").close().close();
                    w.open("anims").open("");
                    for (int n = 0; n < nodes.Count; n++) {
                        w.open("anim").line("(parent " + q(nodes[n].name) + ")").open("frames").open("posquat").open("");
                        for (int k = 0; k < a.times.Length; k++) { w.line("(" + vec(a.pos[n][k]) + " " + vec(a.rot[n][k]) + ")"); }
                        w.close().close().close().close();
                    }
                    w.close().close().close();
                }
                // Closes lt-model-0 and flushes; the writer is not disposed, so sout stays open.
                w.close().flush();
                sout.Seek(0, SeekOrigin.Begin);
                r = true;
            }
            return r;
        }

#region Reader
        private static string str(this BinaryReader reader) { return latin1.GetString(reader.ReadBytes(reader.ReadUInt16())); }

        private static float[] floats(this BinaryReader reader, int count) {
            float[] v = new float[count];
            for (int i = 0; i < count; i++) { v[i] = reader.ReadSingle(); }
            return v;
        }

        private static float[] shorts(this BinaryReader reader, int count, float scale) {
            float[] v = new float[count];
            for (int i = 0; i < count; i++) { v[i] = reader.ReadInt16() / scale; }
            return v;
        }

        private static Piece piece(this BinaryReader reader) {
            Piece p = new Piece { name = reader.str() };
            p.lods = new Lod[reader.ReadUInt32()];
            p.dists = reader.floats(p.lods.Length);
            reader.ReadUInt32(); reader.ReadUInt32(); // min and max LOD offset
            for (int i = 0; i < p.lods.Length; i++) {
                // The first LOD takes the piece name and the rest add "_LOD" and their index,
                // matching the shapes list.
                Lod l = p.lods[i] = new Lod { name = i == 0 ? p.name : p.name + "_LOD" + i };
                uint count = reader.ReadUInt32();
                // ToArray before Take forces all four slots to be read; a lazy Take would stop
                // early and shift the stream.
                l.textures = Enumerable.Range(0, 4).Select(x => reader.ReadUInt32()).ToArray().Take((int)count).ToArray();
                l.style = reader.ReadUInt32();
                l.priority = reader.ReadSByte();
                Mesh type = (Mesh)reader.ReadUInt32();
                if (type == Mesh.Null) {
                    reader.ReadUInt32();
                    l.tris = new ushort[0];
                } else {
                    reader.ReadUInt32(); // object size
                    int verts = (int)reader.ReadUInt32();
                    if (type == Mesh.VertexAnimated) { reader.ReadUInt32(); } // vertices before duplication
                    int polys = (int)reader.ReadUInt32();
                    reader.ReadUInt32(); // max bones per triangle
                    // A stored 0 gives -1, which vertices() treats as 0.
                    int blends = (int)reader.ReadUInt32() - 1; // max bones per vertex, less the last weight that the others imply
                    // This byte is present only for skeletal meshes.
                    bool reindexed = type == Mesh.Skeletal && reader.ReadByte() != 0;
                    // ToArray runs the four reads at once and in order.
                    uint[] streams = Enumerable.Range(0, 4).Select(x => reader.ReadUInt32()).ToArray();
                    l.bones = new int[verts][];
                    if (type == Mesh.Skeletal) {
                        if (reader.ReadByte() != 0) { // matrix palettes: each vertex holds its bone indices
                            reader.ReadUInt32(); reader.ReadUInt32(); // min and max bone
                            reader.vertices(l, streams, verts, blends, true);
                            l.tris = reader.indices(polys);
                            if (reindexed) { l.map = Enumerable.Range(0, (int)reader.ReadUInt32()).Select(x => reader.ReadUInt32()).ToArray(); }
                        } else { // render direct: bone sets over vertex ranges
                            reader.vertices(l, streams, verts, blends, false);
                            l.tris = reader.indices(polys);
                            for (uint s = reader.ReadUInt32(); s > 0; s--) {
                                int first = reader.ReadUInt16(), n = reader.ReadUInt16();
                                int[] set = reader.ReadBytes(4).Select(x => (int)x).ToArray();
                                reader.ReadUInt32(); // index into the index buffer
                                // Ranges are clipped to the vertex count, and all vertices in a
                                // range share one set array.
                                for (int v = first; v < first + n && v < verts; v++) { l.bones[v] = set; }
                            }
                        }
                    } else {
                        if (type == Mesh.VertexAnimated) { reader.ReadUInt32(); } // animated node
                        int[] effector = { (int)reader.ReadUInt32() };
                        reader.vertices(l, streams, verts, 0, false);
                        l.tris = reader.indices(polys);
                        if (type == Mesh.VertexAnimated) { reader.ReadBytes((int)reader.ReadUInt32() * 4); } // duplicated vertex map
                        for (int v = 0; v < verts; v++) { l.bones[v] = effector; }
                    }
                }
                reader.ReadBytes(reader.ReadByte()); // used nodes
            }
            return p;
        }

        private static void vertices(this BinaryReader reader, Lod l, uint[] streams, int count, int blends, bool indices) {
            foreach (uint s in streams) {
                // The highest UV flag that is set decides the count; only the first set is kept,
                // and the others are read and dropped.
                int uvsets = (s & 0x80) != 0 ? 4 : (s & 0x40) != 0 ? 3 : (s & 0x20) != 0 ? 2 : (s & 0x10) != 0 ? 1 : 0;
                for (int v = 0; v < count; v++) {
                    // Per vertex the fields come in this order: position with weights and indices,
                    // normal, colour, UVs, basis vectors.
                    if ((s & 0x1) != 0) { // position
                        l.vertices.Add(reader.floats(3));
                        l.blends.Add(reader.floats(Math.Max(blends, 0)));
                        if (indices) { l.bones[v] = reader.ReadBytes(4).Select(x => (int)x).ToArray(); }
                    }
                    if ((s & 0x2) != 0) { l.normals.Add(reader.floats(3)); }
                    if ((s & 0x4) != 0) { reader.ReadUInt32(); } // colour
                    for (int i = 0; i < uvsets; i++) {
                        float[] uv = reader.floats(2);
                        if (i == 0) { l.uvs.Add(uv); }
                    }
                    if ((s & 0x100) != 0) { reader.floats(6); } // basis vectors
                }
            }
        }

        private static ushort[] indices(this BinaryReader reader, int polys) {
            return Enumerable.Range(0, polys * 3).Select(x => reader.ReadUInt16()).ToArray();
        }

        private static Node node(this BinaryReader reader, List<Node> nodes) {
            Node n = new Node { name = reader.str() };
            reader.ReadUInt16(); // index
            n.flags = reader.ReadByte();
            // Sixteen floats row by row, with the translation in elements 3, 7 and 11.
            n.matrix = reader.floats(16);
            nodes.Add(n);
            // Recursion depth equals the depth of the tree.
            for (uint i = reader.ReadUInt32(); i > 0; i--) { n.children.Add(reader.node(nodes)); }
            return n;
        }

        private static Anim anim(this BinaryReader reader, int nodes) {
            Anim a = new Anim { dims = reader.floats(3), name = reader.str() };
            Compression c = (Compression)reader.ReadInt32();
            a.interp = reader.ReadUInt32();
            int keys = (int)reader.ReadUInt32();
            a.times = new uint[keys]; a.cmds = new string[keys];
            for (int k = 0; k < keys; k++) { a.times[k] = reader.ReadUInt32(); a.cmds[k] = reader.str(); }
            a.pos = new float[nodes][][]; a.rot = new float[nodes][][];
            for (int n = 0; n < nodes; n++) {
                float[][] pos = a.pos[n] = new float[keys][], rot = a.rot[n] = new float[keys][];
                if (c == Compression.None) {
                    reader.ReadByte(); // vertex animation flag
                    for (int k = 0; k < keys; k++) { pos[k] = reader.floats(3); rot[k] = reader.floats(4); }
                } else { // only the keys that change are stored; the last one holds for the rest
                    // Relevant16 positions are int16 divided by 16, so 160 reads as 10. Rotations
                    // are floats only for Relevant; otherwise they are int16 divided by 0x7FFF.
                    float[][] p = Enumerable.Range(0, (int)reader.ReadUInt32()).Select(x => c == Compression.Relevant16 ? reader.shorts(3, 16f) : reader.floats(3)).ToArray();
                    float[][] q = Enumerable.Range(0, (int)reader.ReadUInt32()).Select(x => c == Compression.Relevant ? reader.floats(4) : reader.shorts(4, 0x7FFF)).ToArray();
                    for (int k = 0; k < keys; k++) {
                        // A missing key repeats the previous one; with nothing stored, the
                        // position is zero and the rotation is the identity quaternion.
                        pos[k] = k < p.Length ? p[k] : k > 0 ? pos[k - 1] : new float[3];
                        rot[k] = k < q.Length ? q[k] : k > 0 ? rot[k - 1] : new[] { 0f, 0f, 0f, 1f };
                    }
                }
            }
            return a;
        }
#endregion

#region Writer
        /// <summary>
        /// Six decimals with '.' whatever the current culture.
        /// </summary>
        private static string f(float v) { return v.ToString("0.000000", CultureInfo.InvariantCulture); }
        private static string vec(float[] v) { return "(" + string.Join(" ", v.Select(f)) + ")"; }
        private static string q(string s) { return "\"" + s + "\""; }

        private class Lta {
            StreamWriter writer; int depth;
            public Lta(Stream s) { writer = new StreamWriter(s, latin1); }
            /// <summary>
            /// Lines end in CRLF on every platform and are indented one tab per open list.
            /// </summary>
            public Lta line(string s) { writer.Write(new string('\t', depth) + s + "\r\n"); return this; }
            /// <summary>
            /// open("") writes a bare "(" that starts an unnamed list.
            /// </summary>
            public Lta open(string s) { line("(" + s); depth++; return this; }
            public Lta close() { depth--; return line(")"); }
            public Lta list(string name, List<float[]> values) {
                open(name).open("");
                foreach (float[] v in values) { line(vec(v)); }
                return close().close();
            }
            public void flush() { writer.Flush(); }

            // The hierarchy holds each node's transform relative to its parent; the model holds it in model space.
            public void transform(Node n, float[] parent) {
                float[] m = parent == null ? n.matrix : multiply(inverse(parent), n.matrix);
                open("transform " + q(n.name)).open("matrix").open("");
                for (int i = 0; i < 4; i++) { line(vec(m.Skip(i * 4).Take(4).ToArray())); }
                close().close().open("children").open("");
                // Children get n.matrix, the model-space matrix, so each level is made relative to
                // its own parent only.
                foreach (Node c in n.children) { transform(c, n.matrix); }
                close().close().close();
            }

            /// <summary>
            /// Holds only when the upper 3x3 is a pure rotation. The translation becomes minus the
            /// transposed rotation applied to the old translation.
            /// </summary>
            static float[] inverse(float[] m) { // rotation and translation: transpose the rotation, turn the translation back
                float[] r = new float[16];
                for (int i = 0; i < 3; i++) {
                    for (int j = 0; j < 3; j++) { r[i * 4 + j] = m[j * 4 + i]; }
                    r[i * 4 + 3] = -(m[3] * m[i] + m[7] * m[4 + i] + m[11] * m[8 + i]);
                }
                r[15] = 1;
                return r;
            }

            static float[] multiply(float[] a, float[] b) {
                float[] r = new float[16];
                for (int i = 0; i < 4; i++) {
                    for (int j = 0; j < 4; j++) {
                        // Row-major product a times b.
                        for (int k = 0; k < 4; k++) { r[i * 4 + j] += a[i * 4 + k] * b[k * 4 + j]; }
                    }
                }
                return r;
            }
        }
#endregion
    }
}
