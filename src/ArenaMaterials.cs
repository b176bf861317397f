/*
 * Builds the castle arena's visuals and navigation from embedded assets. ArenaMaterials and
 * FortressArchitecture turn embedded PNGs and a packed mesh library into materials on the native
 * shader. FortressArchitecture then batches the library's parts by module and surface into a
 * positioned citadel with hull-only collision. FortressApproach lays a causeway along a fixed
 * route on one map and gives its stone world collision. On the server it also splices new ground
 * nodes into the scene's node graph, keeping the original arrays so they are put back when the
 * component is destroyed. FortressReactorMotion animates the reactor anchor created by the citadel
 * build and tints its energy surface from module 0's health.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace BazaarGauntlet
{
    internal static class ArenaMaterials
    {
        /// <summary>
        /// The caller owns ownedTextures: each texture decoded here is appended before it is
        /// decoded, so the caller can release it even if this method throws. On failure only the
        /// material is destroyed here, and the exception is rethrown.
        /// </summary>
        internal static Material Create(
            FortressArchitectureData.Surface surface,
            List<Texture2D> ownedTextures,
            GauntletCosmetic skin = null)
        {
            Shader shader=FortressAssets.Load<Shader>("HGStandard_shader");
            if(!shader) throw new InvalidOperationException("Native arena shader unavailable.");
            // A skin overrides a surface only through a non-null entry whose Name equals the
            // surface's. The first such entry supplies both colour and smoothness; without one,
            // the library surface's values are used.
            GauntletCosmeticSurface cosmeticSurface=skin?.Surfaces.FirstOrDefault(candidate=>candidate!=null&&candidate.Name==surface.Name);
            Material material=new(shader){name="ArenaGauntlet "+surface.Name,color=cosmeticSurface==null?new Color(surface.R,surface.G,surface.B):new Color(cosmeticSurface.R,cosmeticSurface.G,cosmeticSurface.B),enableInstancing=true};
            try
            {
                bool grass=surface.Name=="grass";
                // The colour and normal images fall back independently. If the skin embeds only a
                // colour image for this surface, colour comes from the skin and the normal map
                // from the base surface name.
                string externalId=skin==null?"":skin.Id+"_"+surface.Name;
                // Grass always uses the game's terrain textures, so skin images never apply to it.
                Texture2D color=grass?FortressAssets.Load<Texture2D>("texGPGrassTerrain_png"):Read(Embedded(externalId,false)?externalId:surface.Name,false,ownedTextures);
                Texture2D normal=grass?FortressAssets.Load<Texture2D>("texGPGrassTerrainNormal_png"):Read(Embedded(externalId,true)?externalId:surface.Name,true,ownedTextures);
                // The grass textures come from FortressAssets and may be missing; this check turns
                // that into an exception, which reaches the cleanup below.
                if(!color||!normal) throw new InvalidDataException("Arena surface is incomplete: "+surface.Name);
                material.SetTexture("_MainTex",color);
                material.SetTexture("_NormalTex",normal);
                // All listed keywords are cleared so the shader runs with exactly the normal-map
                // and vertex-colour features enabled next.
                foreach(string keyword in new[]{"LIMBREMOVAL","FLOWMAP","SPLATMAP","FRESNEL_EMISSION","CUTOUT","FORCE_SPEC"}) material.DisableKeyword(keyword);
                material.EnableKeyword("NORMALMAP");
                material.EnableKeyword("USE_VERTEX_COLORS");
                material.SetFloat("_ColorsOn",1);
                // Grass gets weaker relief and highlights (normal 0.2, specular 0.02) than other
                // surfaces (0.45 and 0.1).
                material.SetFloat("_NormalStrength",grass?.2f:.45f);
                material.SetFloat("_Smoothness",cosmeticSurface!=null?cosmeticSurface.Smoothness:surface.Smoothness);
                material.SetFloat("_SpecularStrength",grass?.02f:.1f);
                material.SetFloat("_SpecularExponent",24f);
                material.SetFloat("_EmPower",0);
                material.SetFloat("_LimbRemovalOn",0);
                return material;
            }
            catch
            {
                UnityEngine.Object.Destroy(material);
                throw;
            }
        }
        /// <summary>
        /// For example, surface "stone" with normal true maps to
        /// BazaarGauntlet.assets.arena_stone_normal.png.
        /// </summary>
        private static string Resource(string surface,bool normal)=>"BazaarGauntlet.assets.arena_"+surface+(normal?"_normal":"")+".png";
        /// <summary>
        /// Only checks that the resource exists, so Create can choose between the skin's and the
        /// base name without catching exceptions.
        /// </summary>
        private static bool Embedded(string surface,bool normal)=>Assembly.GetExecutingAssembly().GetManifestResourceInfo(Resource(surface,normal))!=null;
        private static Texture2D Read(string surface,bool normal,List<Texture2D> ownedTextures)
        {
            string name=Resource(surface,normal);
            using Stream Input=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)??throw new FileNotFoundException("Arena surface "+name);
            // Stream.Read may return fewer bytes than requested, so the loop continues until the
            // buffer is full. A zero count means the stream ended early.
            byte[] Bytes=new byte[Input.Length];
            int Read=0;
            while(Read<Bytes.Length)
            {
                int Count=Input.Read(Bytes,Read,Bytes.Length-Read);
                if(Count==0) throw new EndOfStreamException();
                Read+=Count;
            }
            // The last constructor argument marks normal maps as linear rather than sRGB. Mipmaps
            // with trilinear, 8x anisotropic filtering suit the repeating tiling.
            Texture2D Texture=new(2,2,TextureFormat.RGBA32,true,normal){name=name,wrapMode=TextureWrapMode.Repeat,filterMode=FilterMode.Trilinear,anisoLevel=8};
            // The texture is registered before decoding so the caller still owns it when LoadImage
            // fails.
            ownedTextures.Add(Texture);
            // LoadImage resizes the 2x2 placeholder to the image's size. The true argument makes
            // the texture non-readable, dropping its CPU-side copy.
            if(!ImageConversion.LoadImage(Texture,Bytes,true)) throw new InvalidDataException("Arena texture "+name);
            return Texture;
        }
    }

    internal sealed class FortressApproach:MonoBehaviour
    {
        internal const float Width=26f;
        /// <summary>
        /// Points are local to the causeway root, which sits at the fortress centre turned by its
        /// Yaw. The first two points lie 20 m below the rest, and the route climbs between the
        /// second and third.
        /// </summary>
        internal static readonly Vector3[] Route=[new(82,-20,-70),new(65,-20,-67),new(-14,0,-58),new(-21.416f,0,-56.825f),new(-28.107f,0,-53.416f),new(-33.416f,0,-48.107f),new(-36.825f,0,-41.416f),new(-38,0,-34),new(-38,0,-26.8f)];
        private GameObject root;
        private RoR2.Navigation.NodeGraph graph;
        private RoR2.Navigation.NodeGraph.Node[] originalNodes;
        private RoR2.Navigation.NodeGraph.Link[] originalLinks;
        /// <summary>
        /// Set on the first call that reaches the castle, so a build is attempted at most once per
        /// fortress object, even when it fails.
        /// </summary>
        private bool attempted;

        internal static void Ensure(FortressController fortress)
        {
            FortressApproach approach=fortress.GetComponent<FortressApproach>()??fortress.gameObject.AddComponent<FortressApproach>();
            if(approach.attempted||!fortress.InCastle) return;
            approach.attempted=true;
            if(fortress.State.Map!="ancientloft") return;
            // A failed build only logs: any graph change already made is rolled back, and castle
            // spawning goes on without the causeway.
            try {approach.Build(fortress);}
            catch(Exception exception) {approach.RestoreGraph();GauntletPlugin.Log.LogError("Main causeway unavailable; castle spawning continues. "+exception);}
        }

        private void Build(FortressController fortress)
        {
            root=new GameObject("Castle main causeway");
            root.transform.position=fortress.Center;
            root.transform.rotation=Quaternion.Euler(0,fortress.State.Yaw,0);
            FortressMeshLifetime Lifetime=root.AddComponent<FortressMeshLifetime>();
            foreach(var item in FortressCausewayMesh.Build(Route,Width))
            {
                Mesh Mesh=item.Mesh;
                Lifetime.Meshes.Add(Mesh);
                GameObject Rendered=new(Mesh.name,typeof(MeshFilter),typeof(MeshRenderer));
                Rendered.transform.SetParent(root.transform,false);
                Rendered.GetComponent<MeshFilter>().sharedMesh=Mesh;
                // Only stone pieces go on the world layer with a mesh collider; other materials
                // are visual only.
                if(item.Material=="stone")
                {
                    Rendered.layer=RoR2.LayerIndex.world.intVal;
                    Rendered.AddComponent<MeshCollider>().sharedMesh=Mesh;
                }
                // A missing material leaves that piece unshaded, but its collider and the
                // navigation are still built.
                try {Rendered.GetComponent<MeshRenderer>().sharedMaterial=FortressArchitecture.Surface(item.Material);}
                catch(Exception exception) {GauntletPlugin.Log.LogWarning("Causeway material unavailable; collision and navigation remain active. "+exception);}
            }
            // Pushes the new colliders' transforms into physics before ExtendNavigation's Linecast
            // tests the world layer, which now includes the causeway itself.
            Physics.SyncTransforms();
            // The node graph is edited only on the server; clients get just the geometry and
            // collision.
            if(!NetworkServer.active) return;
            ExtendNavigation();
        }

        private void ExtendNavigation()
        {
            // The original arrays are captured before any change, so RestoreGraph can reinstate
            // them exactly.
            graph=SceneInfo.instance.GetNodeGraph(RoR2.Navigation.MapNodeGroup.GraphType.Ground);
            originalNodes=NativeAccess.Get<RoR2.Navigation.NodeGraph.Node[]>(graph,"nodes");
            originalLinks=NativeAccess.Get<RoR2.Navigation.NodeGraph.Link[]>(graph,"links");
            List<RoR2.Navigation.NodeGraph.Node> nodes=new(originalNodes);
            List<RoR2.Navigation.NodeGraph.Link> links=new(originalLinks);
            // Adds one directed link. distanceScore is the 3D length, and maxSlope is the rise
            // angle in degrees. For example, a 1 m rise over 4 m of run gives about 14°. The
            // horizontal run is clamped to 0.01 so vertical links stay finite.
            void AddLink(int from,int to,int mask)
            {
                Vector3 delta=nodes[to].position-nodes[from].position;
                Vector2 d=new(delta.x,delta.z);
                links.Add(new RoR2.Navigation.NodeGraph.Link
                {
                    nodeIndexA=new(from),
                    nodeIndexB=new(to),
                    distanceScore=delta.magnitude,
                    maxSlope=Mathf.Atan2(Mathf.Abs(delta.y),Mathf.Max(0.01f,d.magnitude))*Mathf.Rad2Deg,
                    hullMask=mask
                });
            }
            void AddPair(int first,int second,int mask)
            {
                AddLink(first,second,mask);
                AddLink(second,first,mask);
            }
            // Collects the three nodes of the route's very first and very last rows, which are
            // later stitched to the existing ground graph.
            List<int> endpointNodes=[];
            int[] previousRow=[];
            for(int segment=0;segment<Route.Length-1;segment++)
            {
                Vector3 start=Route[segment],end=Route[segment+1];
                Vector3 side=Vector3.Cross(Vector3.up,end-start).normalized;
                // Cross-sections fall at most 4 m apart. Segment 0 is about 17.3 m long, so rows
                // is 5, giving six cross-sections at row 0 through 5.
                int rows=Mathf.CeilToInt(Vector3.Distance(start,end)/4);
                for(int row=0;row<=rows;row++)
                {
                    // Each cross-section has three lanes, at -5, 0 and +5 m from the centre line,
                    // well inside the 26 m Width.
                    int[] currentRow=new int[3];
                    for(int lateral=0;lateral<3;lateral++)
                    {
                        currentRow[lateral]=nodes.Count;
                        Vector3 point=Vector3.Lerp(start,end,row/(float)rows)+side*(lateral-1)*5;
                        // Positions are converted to world space through the root transform and
                        // lifted 0.06 m above the surface.
                        nodes.Add(new RoR2.Navigation.NodeGraph.Node{position=root.transform.TransformPoint(point)+Vector3.up*.06f,flags=RoR2.Navigation.NodeFlags.None});
                        if((segment==0&&row==0)||(segment==Route.Length-2&&row==rows)) endpointNodes.Add(currentRow[lateral]);
                        // Mask 7 allows hulls 0, 1 and 2, the three tested in the check at the
                        // end.
                        if(lateral>0) AddPair(currentRow[lateral-1],currentRow[lateral],7);
                    }
                    // Each node links to the previous row's same lane and neighbouring lanes,
                    // never lane 0 straight to lane 2. previousRow carries over between segments,
                    // so a segment's last row links to the next segment's first row at the shared
                    // route point.
                    if(previousRow.Length>0)
                        for(int fromLateral=0;fromLateral<3;fromLateral++)
                            for(int toLateral=0;toLateral<3;toLateral++)
                                if(Math.Abs(fromLateral-toLateral)<=1) AddPair(previousRow[fromLateral],currentRow[toLateral],7);
                    previousRow=currentRow;
                }
            }
            // A stitch needs a height difference within 1.2 m, a distance within 18 m, an existing
            // node with gateIndex 0, and no world geometry between points raised 1 m.
            foreach(int node in endpointNodes) for(int other=0;other<originalNodes.Length;other++)
            {
                Vector3 from=nodes[node].position,to=nodes[other].position,distance=to-from;
                if(Mathf.Abs(distance.y)>1.2f||distance.sqrMagnitude>18*18||originalNodes[other].gateIndex!=0) continue;
                // Drops the hull bits the existing node forbids; if none remain, no link is made.
                int mask=0x7&~(int)originalNodes[other].forbiddenHulls;
                if(mask==0||Physics.Linecast(from+Vector3.up,to+Vector3.up,RoR2.LayerIndex.world.mask)) continue;
                AddPair(node,other,mask);
            }
            // Links are sorted by source node so each node's links are contiguous. OrderBy is
            // stable, so insertion order survives within a node.
            RoR2.Navigation.NodeGraph.Link[] ordered=links.OrderBy(link=>link.nodeIndexA.nodeIndex).ToArray();
            int offset=0;
            for(int index=0;index<nodes.Count;index++)
            {
                RoR2.Navigation.NodeGraph.Node value=nodes[index];
                int start=offset;
                while(offset<ordered.Length&&ordered[offset].nodeIndexA.nodeIndex==index)offset++;
                value.linkListIndex=new()
                {
                    index=start,
                    size=(uint)(offset-start)
                };
                // Line-of-sight masks are rebuilt at the new node count. Original nodes keep their
                // old bits for original peers, and causeway nodes start seeing only themselves.
                SerializableBitArray lineOfSight=new(nodes.Count);
                if(index<originalNodes.Length&&value.lineOfSightMask!=null) for(int peer=0;peer<Math.Min(value.lineOfSightMask.length,originalNodes.Length);peer++) lineOfSight[peer]=value.lineOfSightMask[peer];
                lineOfSight[index]=true;
                value.lineOfSightMask=lineOfSight;
                nodes[index]=value;
            }
            // Every link that touches a causeway node marks the A-to-B bit. Links come in pairs,
            // so both directions are marked.
            foreach(RoR2.Navigation.NodeGraph.Link link in ordered) if(link.nodeIndexA.nodeIndex>=originalNodes.Length||link.nodeIndexB.nodeIndex>=originalNodes.Length)
                nodes[link.nodeIndexA.nodeIndex].lineOfSightMask[link.nodeIndexB.nodeIndex]=true;
            NativeAccess.Set(graph,"nodes",nodes.ToArray());
            NativeAccess.Set(graph,"links",ordered);
            // Awake is invoked again after both arrays are replaced, the same step RestoreGraph
            // uses when the originals go back.
            NativeAccess.Call(graph,"Awake",Array.Empty<object>());
            // Checks, for each of the three hulls, that the graph nearest the castle centre
            // reaches the causeway.
            for(int hull=0;hull<3;hull++)
            {
                int mask=1<<hull;
                // Edges count only walking links: jump links, and links the graph rejects for this
                // hull, are left out.
                IEnumerable<(int,int)> edges=Enumerable.Range(0,ordered.Length).Where(index=>(ordered[index].hullMask&mask)!=0&&(ordered[index].jumpHullMask&mask)==0&&graph.IsLinkSuitableForHull(new(){linkIndex=index},(HullClassification)hull)).Select(index=>(ordered[index].nodeIndexA.nodeIndex,ordered[index].nodeIndexB.nodeIndex));
                RoR2.Navigation.NodeGraph.NodeIndex anchor=graph.FindClosestNode(root.transform.position,(HullClassification)hull,float.PositiveInfinity);
                // Index originalNodes.Length is the first causeway node, lane 0 of the first row
                // on the lower landing. The exception is caught in Ensure, which restores the
                // graph.
                if(!GauntletRoutePlan.Reaches(nodes.Count,anchor.nodeIndex,edges)[originalNodes.Length]) throw new InvalidOperationException("Causeway does not connect the lower landing to the keep for "+(HullClassification)hull);
            }
            GauntletPlugin.Log.LogInfo($"Main causeway: {Width:0}m wide, {nodes.Count-originalNodes.Length} navigation nodes; original ground graph preserved for cleanup.");
        }

        /// <summary>
        /// The fields are cleared afterwards, so a second call, such as OnDestroy after a failed
        /// build, changes nothing.
        /// </summary>
        private void RestoreGraph()
        {
            if(graph&&originalNodes!=null)
            {
                NativeAccess.Set(graph,"nodes",originalNodes);
                NativeAccess.Set(graph,"links",originalLinks);
                NativeAccess.Call(graph,"Awake",Array.Empty<object>());
            }
            graph=null;
            originalNodes=null;
            originalLinks=null;
        }

        private void OnDestroy()
        {
            RestoreGraph();
            if(root) Destroy(root);
        }
    }

    internal static class FortressArchitecture
    {
        private static FortressArchitectureData library;
        /// <summary>
        /// surfaces runs parallel to library.Surfaces; meshes runs parallel to library.Parts and is
        /// filled lazily by Mesh.
        /// </summary>
        private static Material[] surfaces;
        private static Mesh[] meshes;
        private static bool prepared;
        internal static Material Surface(string name)
        {
            Prepare();
            // Lookup is a linear search by name; the first match wins, and an unknown name throws
            // rather than returning null.
            for(int Index=0;Index<library.Surfaces.Length;Index++) if(library.Surfaces[Index].Name==name) return surfaces[Index];
            throw new ArgumentException("Unknown castle surface: "+name);
        }

        private static void Prepare()
        {
            // prepared is set only after every material succeeds, so an exception makes the next
            // call reload the whole library.
            if(prepared) return;
            Shader shader=FortressAssets.Load<Shader>("HGStandard_shader");
            if(!shader) throw new InvalidOperationException("Native castle shader unavailable.");
            Assembly assembly=Assembly.GetExecutingAssembly();
            using(Stream input=assembly.GetManifestResourceStream("BazaarGauntlet.assets.castle.meshbin"))
                library=FortressArchitectureData.Read(input??throw new FileNotFoundException("Castle architecture asset."));
            surfaces=new Material[library.Surfaces.Length];
            meshes=new Mesh[library.Parts.Length];
            for(int index=0;index<surfaces.Length;index++)
            {
                FortressArchitectureData.Surface data=library.Surfaces[index];
                Color color=new(data.R,data.G,data.B);
                Material material=new(shader){name="Castle "+data.Name,color=color,enableInstancing=true};
                using(Stream input=assembly.GetManifestResourceStream("BazaarGauntlet.assets.castle_"+data.Name+".png")??throw new FileNotFoundException("Castle surface "+data.Name))
                {
                    byte[] bytes=new byte[input.Length];
                    int read=0;
                    while(read<bytes.Length)
                    {
                        int count=input.Read(bytes,read,bytes.Length-read);
                        if(count==0) throw new EndOfStreamException();
                        read+=count;
                    }
                    Texture2D texture=new(2,2,TextureFormat.RGBA32,true){name="Castle "+data.Name,wrapMode=TextureWrapMode.Repeat,filterMode=FilterMode.Trilinear,anisoLevel=4};
                    if(!ImageConversion.LoadImage(texture,bytes,true)) throw new InvalidDataException("Castle texture "+data.Name);
                    if(material.HasProperty("_MainTex")) material.SetTexture("_MainTex",texture);
                }
                // Normal mapping is switched off and its strength set to 0 because castle surfaces
                // load only a colour texture.
                foreach(string keyword in new[]{"LIMBREMOVAL","NORMALMAP","_NORMALMAP","FLOWMAP","SPLATMAP","FRESNEL_EMISSION","CUTOUT","FORCE_SPEC"}) material.DisableKeyword(keyword);
                if(material.HasProperty("_NormalStrength")) material.SetFloat("_NormalStrength",0);
                if(material.HasProperty("_LimbRemovalOn")) material.SetFloat("_LimbRemovalOn",0);
                if(material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness",data.Smoothness);
                if(material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness",data.Smoothness);
                // Brass gets stronger highlights (0.35) than the other surfaces (0.12).
                if(material.HasProperty("_SpecularStrength")) material.SetFloat("_SpecularStrength",data.Name=="brass"?.35f:.12f);
                if(material.HasProperty("_SpecularExponent")) material.SetFloat("_SpecularExponent",28f);
                // A white emission texture makes the glow uniform. Its colour is the surface
                // colour and its strength is the surface's Emission value.
                if(material.HasProperty("_EmTex")) material.SetTexture("_EmTex",Texture2D.whiteTexture);
                if(material.HasProperty("_EmColor")) material.SetColor("_EmColor",color);
                if(material.HasProperty("_EmPower")) material.SetFloat("_EmPower",data.Emission);
                surfaces[index]=material;
            }
            prepared=true;
        }

        private static Mesh Mesh(int index)
        {
            if(meshes[index]) return meshes[index];
            FortressArchitectureData.Part part=library.Parts[index];
            // Vertices are packed as 8 floats each: position xyz, normal xyz, uv. Vertex 2, for
            // example, starts at offset 16.
            Vector3[] positions=new Vector3[part.Vertices.Length/8],normals=new Vector3[positions.Length];
            Vector2[] coordinates=new Vector2[positions.Length];
            for(int vertex=0;vertex<positions.Length;vertex++)
            {
                int offset=vertex*8;
                positions[vertex]=new(part.Vertices[offset],part.Vertices[offset+1],part.Vertices[offset+2]);
                normals[vertex]=new(part.Vertices[offset+3],part.Vertices[offset+4],part.Vertices[offset+5]);
                coordinates[vertex]=new(part.Vertices[offset+6],part.Vertices[offset+7]);
            }
            // 32-bit indices allow parts with more than 65535 vertices.
            Mesh mesh=new(){name=part.Name,indexFormat=UnityEngine.Rendering.IndexFormat.UInt32,vertices=positions,normals=normals,uv=coordinates,triangles=part.Indices};
            mesh.RecalculateBounds();
            meshes[index]=mesh;
            return mesh;
        }

        internal static GameObject Build(FortressController fortress)
        {
            Prepare();
            GameObject structure=new("Gauntlet tiered citadel");
            structure.transform.position=fortress.Center;
            structure.transform.rotation=Quaternion.Euler(0,fortress.State.Yaw,0);
            try
            {
                Dictionary<int,List<CombineInstance>> groups=[];
                for(int index=0;index<library.Parts.Length;index++)
                {
                    FortressArchitectureData.Part part=library.Parts[index];
                    // Parts that are not visible for the current fortress state are left out of
                    // every batch.
                    if(!part.Visible(fortress.State)) continue;
                    // Attachment 0 parts join the static group (-1), attachment 2 parts join the
                    // reactor (-2), and the rest join their own module's aiming tower.
                    int module=part.Attachment switch{0=>-1,2=>-2,_=>part.Module};
                    // Each key packs group and surface. With 6 surfaces, module 3 and surface 4
                    // give (3+2)*6+4 = 34, which decodes back as 34/6-2 = 3 and 34%6 = 4.
                    int group=(module+2)*surfaces.Length+part.Surface;
                    if(!groups.TryGetValue(group,out List<CombineInstance> instances))
                        groups[group]=instances=[];
                    Vector3 position=FortressController.Offset(part.Module)+Vector3.up*fortress.State.Modules[part.Module].GroundOffset;
                    // Modules 1 to 4 are turned 0, 90, 180 and 270 degrees; other modules are not
                    // rotated.
                    Quaternion rotation=Quaternion.Euler(0,part.Module>=1&&part.Module<=4?(part.Module-1)*90:0,0);
                    // Only static parts have their module's placement baked in. Attached parts
                    // keep their own coordinates because their anchor object carries the
                    // placement.
                    instances.Add(new CombineInstance{mesh=Mesh(index),transform=part.Attachment==0?Matrix4x4.TRS(position,rotation,Vector3.one):Matrix4x4.identity});
                }
                Dictionary<int,Transform> headAnchors=[];
                FortressMeshLifetime lifetime=structure.AddComponent<FortressMeshLifetime>();
                foreach(var entry in groups)
                {
                    int module=entry.Key/library.Surfaces.Length-2;
                    int surface=entry.Key%library.Surfaces.Length;
                    Transform parent=structure.transform;
                    // One anchor is created per moving group and reused for its other surfaces;
                    // static batches parent straight to the structure.
                    if(module!=-1&&!headAnchors.TryGetValue(module,out parent))
                    {
                        parent=new GameObject(module==-2?"Living reactor":"Aiming tower "+module).transform;
                        parent.SetParent(structure.transform,false);
                        int groundModule=module==-2?0:module;
                        // The reactor anchor sits 4.5 m above module 0's ground offset, and each
                        // tower anchor 3.65 m above its own module's.
                        parent.localPosition=FortressController.Offset(groundModule)+Vector3.up*(fortress.State.Modules[groundModule].GroundOffset+(module==-2?4.5f:3.65f));
                        if(module==-2) parent.gameObject.AddComponent<FortressReactorMotion>().Fortress=fortress;
                        else parent.gameObject.AddComponent<FortressAimingHead>().Module=module;
                        headAnchors[module]=parent;
                    }
                    // Batches use 32-bit indices because combined parts can exceed 65535 vertices.
                    // The mesh goes to the lifetime list, unlike the cached per-part meshes.
                    Mesh mesh=new(){name="Castle batched "+module+" "+library.Surfaces[surface].Name,indexFormat=UnityEngine.Rendering.IndexFormat.UInt32};
                    mesh.CombineMeshes(entry.Value.ToArray());
                    mesh.RecalculateBounds();
                    lifetime.Meshes.Add(mesh);
                    GameObject rendered=new(mesh.name,typeof(MeshFilter),typeof(MeshRenderer));
                    rendered.transform.SetParent(parent,false);
                    rendered.layer=RoR2.LayerIndex.defaultLayer.intVal;
                    rendered.GetComponent<MeshFilter>().sharedMesh=mesh;
                    rendered.GetComponent<MeshRenderer>().sharedMaterial=surfaces[surface];
                    // Only static, non-energy batches get collision, so moving heads and energy
                    // surfaces have none.
                    if(module==-1&&library.Surfaces[surface].Name!="energy") AddHullCollision(rendered,mesh);
                }
                return structure;
            }
            catch
            {
                // Destroying the root on failure removes every batch and anchor created so far
                // before rethrowing.
                UnityEngine.Object.Destroy(structure);
                throw;
            }
        }

        private static void AddHullCollision(GameObject rendered,Mesh mesh)
        {
            // The collider is a child on the collideWithCharacterHullOnly layer sharing the render
            // mesh. The rendered object itself stays on the default layer with no collider.
            GameObject collider=new("Castle hull collision",typeof(MeshCollider));
            collider.transform.SetParent(rendered.transform,false);
            collider.layer=RoR2.LayerIndex.collideWithCharacterHullOnly.intVal;
            collider.GetComponent<MeshCollider>().sharedMesh=mesh;
        }
    }

    internal sealed class FortressReactorMotion:MonoBehaviour
    {
        internal FortressController Fortress;
        private Vector3 rest;
        private Renderer glow;
        private MaterialPropertyBlock block;
        private void Start()
        {
            rest=transform.localPosition;
            block=new();
            // The glow renderer is the first child whose shared material is named "Castle energy",
            // the name Prepare gives the energy surface.
            foreach(Renderer renderer in GetComponentsInChildren<Renderer>()) if(renderer.sharedMaterial&&renderer.sharedMaterial.name=="Castle energy") {glow=renderer;break;}
        }

        private void Update()
        {
            float seconds=Time.time;
            // Bobs 0.09 m around the rest position, a cycle of about 4.5 s, and spins 10° per
            // second.
            transform.localPosition=rest+Vector3.up*(Mathf.Sin(seconds*1.4f)*.09f);
            transform.localRotation=Quaternion.Euler(0,seconds*10,0);
            if(glow&&Fortress)
            {
                FortressModuleState heart=Fortress.State.Modules[0];
                // A Maximum of zero or less counts as full health, so no danger is shown.
                float healthFraction=heart.Maximum>0?heart.Health/heart.Maximum:1;
                // Danger is 0 at 40% health or more and rises to 1 at 0%. At 20% health it is 0.5,
                // which puts the colour midway from blue to orange. The pulse then has amplitude
                // 0.335 at 3.8 rad/s.
                float danger=Mathf.Clamp01((.4f-healthFraction)/.4f);
                block.SetColor("_EmColor",Color.Lerp(new(.18f,.76f,1),new(1,.35f,.12f),danger));
                block.SetFloat("_EmPower",1.55f+(.16f+danger*.35f)*Mathf.Sin(seconds*(1.8f+danger*4f)));
                // A property block changes only this renderer, leaving the shared energy material
                // untouched.
                glow.SetPropertyBlock(block);
            }
        }
    }
}
