/*
 * Wraps one art mesh of a native model as a Unity mesh and renderer. The constructor copies the
 * name, resource id, blend mode and stencil threshold out of the native model. Initialize then
 * sizes managed buffers over native pointers, fills vertices, UVs and triangles, and instantiates
 * a renderer object under the model's transform. InitializeStencilMesh must come after Initialize,
 * because it clones that object as a base mask and adds one mask renderer per stencil mesh. Each
 * frame, UpdateDepth feeds UpdatePositions, and UpdateShowing, EnableStencilRenderer and
 * UpdateDrawOrder drive status, visibility and sorting. SetupMainMaterial must run on the masking
 * meshes before SetupStencilMaterial reads their textures.
 */
#pragma warning disable 0162, 0168

using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace live2d.Euclid.SDKUnity.Native
{
    using intptr = System.IntPtr;
    internal class EuclidMesh
    {
        internal readonly EuclidModelConfig configure;
        public readonly int MeshIndex;
        public readonly string IdName;
        public readonly string ResourceId;
        /// <summary>
        /// Cast directly from the native integer, so the native values must line up with
        /// MaterialManager.BlendMode.
        /// </summary>
        public readonly MaterialManager.BlendMode BlendingMode;
        public readonly float StencilThreshold;
        /// <summary>
        /// Written only by UpdateDepth and read by UpdatePositions through mapDistance, so a new
        /// depth shows up only after the next UpdatePositions.
        /// </summary>
        public float LengthToCameraOffset { get; private set; }

        private readonly EuclidModelNative _nativeModel;
        private readonly Mesh _mesh;
        private MeshRenderer _meshRenderer;
        private GameObject _euclidModelObject;

        private static readonly int materialColor = Shader.PropertyToID("_Color");
        private static readonly int isRightEye = Shader.PropertyToID("euclid_RightEye");
        private static readonly int stencilAlphaThreshold = Shader.PropertyToID("_AlphaThreshold");
        /// <summary>
        /// One block is set on the main renderer, the base mask and every mask renderer, carrying
        /// the right-eye flag, the alpha threshold and, later, the tint.
        /// </summary>
        private readonly MaterialPropertyBlock propBlock;
        
        /// <summary>
        /// Mask materials get stencilRef1 and the main material gets stencilRef2; the values are
        /// derived from InternalModelId in the Setup methods.
        /// </summary>
        private static readonly int stencilRef1 = Shader.PropertyToID("_StencilRef1");
        private static readonly int stencilRef2 = Shader.PropertyToID("_StencilRef2");
        private MeshRenderer _stencilBaseMeshRenderer;
        
        /// <summary>
        /// Pairs a mask renderer with the mesh whose geometry it draws, so its visibility can
        /// follow that mesh's status.
        /// </summary>
        private struct StencilInfo
        {
            public readonly MeshRenderer renderer;
            public readonly EuclidMesh mesh;
            public StencilInfo(MeshRenderer renderer, EuclidMesh mesh)
            {
                this.renderer = renderer;
                this.mesh = mesh;
            }
        }
        /// <summary>
        /// Stays null when the native model reports no stencils; HasStencil relies on that.
        /// </summary>
        private System.Collections.Generic.List<StencilInfo> _stencilList;
        /// <summary>
        /// Native byte array read by IsStencilOverlapped, with one entry per _stencilList position,
        /// in the same order as the native stencil ids.
        /// </summary>
        private intptr _stencilOverlaps;
        
        private readonly float _localScale;

        /// <summary>
        /// Both string buffers are sized from the native lengths before they are filled, then
        /// decoded with exactly those lengths.
        /// </summary>
        public unsafe EuclidMesh(int index, EuclidModelNative nativeModel)
        {
            _nativeModel = nativeModel;
            configure = nativeModel.configure;
            MeshIndex = index;

            int idNameLength, resourceIdLength;
            nativeModel.GetArtmeshInfoLength(index, out idNameLength, out resourceIdLength);
            byte* idName = stackalloc byte[idNameLength];
            byte* resourceId = stackalloc byte[resourceIdLength];
            nativeModel.GetArtmeshInfo(index, idName, resourceId);
            IdName = NativeInterface.GetString(idName, idNameLength);
            ResourceId = NativeInterface.GetString(resourceId, resourceIdLength);

            BlendingMode = (MaterialManager.BlendMode)nativeModel.GetArtmeshBlendMode(index);
            StencilThreshold = nativeModel.GetArtmeshStencilThreshold(index);
            // The mesh name also names the instantiated GameObject and the mask objects.
            _mesh = new Mesh { name = IdName };
            propBlock = new MaterialPropertyBlock();
            _localScale = configure.EuclidMeshScale;
            // The tint starts white, so UpdateOpacity only changes its alpha.
            _Color = Color.white;
        }

        public bool HasValidResourceId
        {
            // Parses ResourceId with the Guid string constructor, which throws on text that is not
            // in GUID format. It is true only when the parsed value differs from the default Guid.
            get { return new Guid() != new Guid(ResourceId); }
        }

        public bool HasValidTexture
        {
            // Needs _meshRenderer and its material, so it is valid only after Initialize and
            // SetupMainMaterial.
            get { return _meshRenderer.sharedMaterial.mainTexture != null; }
        }
        
        /// <summary>
        /// Discard means the renderers are off. UpdateOnly means the native model still wants it
        /// drawn but its renderer is off, for example when opacity is below 0.001.
        /// </summary>
        public enum MeshStatus
        {
            Discard = 0,
            UpdateOnly = 1,
            Enabled = 2,
        }
        public MeshStatus status { get; private set; }
        public Rect MeshBounds { get; private set; }

        public bool HasStencil()
        {
            return _stencilList != null;
        }

        private unsafe bool IsStencilOverlapped(int index)
        {
            byte* stencilIds_p = (byte*) _stencilOverlaps.ToPointer();
            // The index is a position in _stencilList, not an art mesh index.
            return stencilIds_p[index] != 0u;
        }

        public void GetStencilIds(bool[] stencilIds)
        {
            // Call only when HasStencil is true, because _stencilList is otherwise null.
            // stencilIds is indexed by MeshIndex and flags are only ever set, so callers can
            // accumulate across meshes.
            int i = _stencilList.Count;
            for (int index = 0; index < i; index++)
            {
                int artMeshIndex = _stencilList[index].mesh.MeshIndex;
                stencilIds[artMeshIndex] = stencilIds[artMeshIndex] || IsStencilOverlapped(index);
            }
        }
        
        /// <summary>
        /// The renderer starts disabled. Initialize enables its own copy, while mask clones stay
        /// off until EnableStencilRenderer.
        /// </summary>
        public static GameObject CreateTemplateObject()
        {
            GameObject obj = new GameObject();
            obj.AddComponent<MeshFilter>();
            MeshRenderer r = obj.AddComponent<MeshRenderer>();
            r.enabled = false;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return obj;
        }
        
        public void Initialize(bool isRight, GameObject template)
        {
            // Allocation must come first, because the Update methods loop over the lengths of
            // these arrays.
            AllocatePositionsBuffers();
            AllocateUVsBuffers();
            AllocateIndicesBuffers();

            UpdatePositions();
            UpdateUvs();
            UpdateIndices();
            
            _euclidModelObject = (GameObject)UnityEngine.Object.Instantiate(template, _nativeModel.transform);
            _euclidModelObject.name = _mesh.name;
            _euclidModelObject.GetComponent<MeshFilter>().sharedMesh = _mesh;

            _meshRenderer = _euclidModelObject.GetComponent<MeshRenderer>();
            _meshRenderer.enabled = true;
            status = MeshStatus.Enabled;
            // UpdatePositions divides the depth offset by this same scale, so the offset lands
            // unscaled in the parent's space.
            _euclidModelObject.transform.localScale = Vector3.one * _localScale;
            
            propBlock.SetFloat(isRightEye, isRight ? 1.0f : 0.0f);
            propBlock.SetFloat(stencilAlphaThreshold, StencilThreshold);
            
            _meshRenderer.SetPropertyBlock(propBlock);
        }

        /// <summary>
        /// Requires Initialize on this mesh, since it clones _euclidModelObject. Every stencil id
        /// is expected to match an IdName in euclidMeshList.
        /// </summary>
        public void InitializeStencilMesh(System.Collections.Generic.List<EuclidMesh> euclidMeshList,
            GameObject template)
        {
            int stencilLength = _nativeModel.GetArtmeshStencilNum(MeshIndex);
            if (stencilLength == 0)
                return;
            _stencilList = new System.Collections.Generic.List<StencilInfo>();
            _stencilList.Capacity = stencilLength;
            _stencilOverlaps = _nativeModel.GetArtmeshStencilOverlaps(MeshIndex);

            Transform root = _nativeModel.transform;
            
            // clone a base mask object (using this as the subtractive mask base)
            GameObject maskBaseObj = (GameObject) UnityEngine.Object.Instantiate(_euclidModelObject, root);
            maskBaseObj.hideFlags = HideFlags.DontSave;
            maskBaseObj.name = "BaseMask:" + _mesh.name;
            // This base mask is a clone of the enabled main object, so its renderer starts
            // enabled.
            _stencilBaseMeshRenderer = maskBaseObj.GetComponent<MeshRenderer>();
            _stencilBaseMeshRenderer.SetPropertyBlock(propBlock);
            
            // clone a mask object for each stencil
            for (int i = 0; i < stencilLength; i++)
            {
                string id = _nativeModel.GetArtmeshStencilId(MeshIndex, i);
                EuclidMesh m =
                    euclidMeshList.Find(q => q.IdName == id);

                GameObject obj = (GameObject) UnityEngine.Object.Instantiate(template, root);
                obj.hideFlags = HideFlags.DontSave;
                obj.name = "Mask:" + m.IdName + " of " + _mesh.name;
                obj.transform.localScale = _euclidModelObject.transform.localScale;
                // The mask shares the other mesh's Mesh, so that mesh's UpdatePositions also moves
                // the mask.
                obj.GetComponent<MeshFilter>().sharedMesh = m._mesh;
                MeshRenderer renderer = obj.GetComponent<MeshRenderer>();
                renderer.SetPropertyBlock(propBlock);
                
                _stencilList.Add(new StencilInfo(renderer, m));
            }
        }

        private void AllocateIndicesBuffers()
        {
            var indicesLength = _nativeModel.GetArtmeshIndicesLength(MeshIndex);
            _indicesPtr = _nativeModel.GetArtmeshIndicesPtr(MeshIndex);
            _indices = new int[indicesLength];
        }

        private void AllocatePositionsBuffers()
        {
            var positionsLength = _nativeModel.GetArtmeshPositionsLength(MeshIndex);
            _positionsPtr = _nativeModel.GetArtmeshPositionsPtr(MeshIndex);
            // Native positions are packed x,y pairs, so 8 floats give 4 vertices.
            _positions = new Vector3[positionsLength / 2];
        }

        private void AllocateUVsBuffers()
        {
            var uvsLength = _nativeModel.GetArtmeshUVsLength(MeshIndex);
            _uvsPtr = _nativeModel.GetArtmeshUVsPtr(MeshIndex);
            // UVs are packed the same way as positions, two floats per vertex.
            _uvs = new Vector2[uvsLength / 2];
        }

        /// <summary>
        /// The alpha holds the last opacity sent to the property block, which lets UpdateOpacity
        /// skip redundant sets.
        /// </summary>
        private Color _Color;
        private intptr _indicesPtr;
        private int[] _indices;
        private intptr _positionsPtr;
        private Vector3[] _positions;
        private intptr _uvsPtr;
        private Vector2[] _uvs;

        private unsafe void UpdateUvs()
        {
            float* uvs_p = (float*) _uvsPtr.ToPointer();
            int i = _uvs.Length;
            for (int index = 0; index < i; index++)
            {
                // V is negated, so a native UV of (0.25, 0.75) becomes (0.25, -0.75).
                _uvs[index].Set(uvs_p[index * 2], -uvs_p[index * 2 + 1]);
            }
            _mesh.uv = _uvs;
        }

        private unsafe void UpdateIndices()
        {
            // Native indices are 16-bit and are widened into the int array that Mesh.triangles
            // takes.
            short* indices_p = (short*)_indicesPtr.ToPointer();
            int i = _indices.Length;
            for (int index = 0; index < i; index++)
            {
                _indices[index] = indices_p[index];
            }
            _mesh.triangles = _indices;
        }

        /// <summary>
        /// Maps a depth as (upper - lower) * d + lower, with d squared in Square mode. With lower
        /// 0.1 and upper 1.1, 0.5 gives 0.6 linear and 0.35 squared. Zero is returned unchanged. A
        /// negative depth uses negated bounds and its magnitude, so -0.5 gives (-1.1 + 0.1) * 0.5 -
        /// 0.1 = -0.6 linear.
        /// </summary>
        private float mapDistance(float distance)
        {
            if (distance == 0)
                return distance;
            var map = configure.DistanceMapping;
            if (distance < 0)
            {
                map.lowerBound *= -1.0f;
                map.upperBound *= -1.0f;
                distance *= -1.0f;
            }
            
            var method = map.method;
            if (method == EuclidModelConfig.DistanceMap.Method.Square)
                distance = distance * distance;
            return (map.upperBound - map.lowerBound) * distance + map.lowerBound;
        }

        public unsafe void UpdatePositions()
        {
            float dist = mapDistance(LengthToCameraOffset);
            
            Vector3 center = configure.CenterPosition;
            // Dividing by the object scale undoes it. With dist 0.5 and scale 0.01, z rises by 50,
            // which becomes 0.5 after scaling.
            center.z += dist / _localScale;

            // The shrink or grow factor comes from the native side as a function of the mapped
            // depth.
            float scale = _nativeModel.GetMeshScale(dist);
            float* positions_p = (float*)_positionsPtr.ToPointer();
            int i = _positions.Length;
            for (int index = 0; index < i; index++)
            {
                // Each vertex is the center minus the native point, times scale. With center.x 0,
                // native x 0.2 and scale 2, x is -0.4. All vertices share center.z, so the mesh is
                // a flat card at its depth.
                _positions[index].x = (center.x - positions_p[2 * index]) * scale;
                _positions[index].y = (center.y - positions_p[2 * index + 1]) * scale;
                _positions[index].z = center.z;
            }
            
            _mesh.vertices = _positions;

            // cache the 3d mesh bounds
            MeshBounds = _nativeModel.GetArtmeshBounds(MeshIndex);
            // The bounds use the native rectangle with the same transform as the vertices and have
            // zero depth.
            _mesh.bounds = new Bounds(new Vector3((center.x - MeshBounds.center.x) * scale,
                    (center.y - MeshBounds.center.y) * scale, center.z),
                new Vector3(MeshBounds.width * scale, MeshBounds.height * scale));
        }

        public void UpdateDrawOrder()
        {
            int drawOrder = _nativeModel.GetArtmeshSortingOrder(MeshIndex);
            // Only the main renderer's order is compared, so the masks are updated only when the
            // main order changes.
            if(_meshRenderer.sortingOrder == drawOrder)
                return;
            
            if (HasStencil())
            {
                // With draw order 10, the base mask sorts at 8 and the masks at 9, so both draw
                // before the main mesh at 10.
                _stencilBaseMeshRenderer.sortingOrder = drawOrder - 2;
                int i = _stencilList.Count;
                for (int index = 0; index < i; index++)
                {
                    _stencilList[index].renderer.sortingOrder = drawOrder - 1;
                }
            }

            _meshRenderer.sortingOrder = drawOrder;
        }

        public bool UpdateOpacity()
        {
            float opacity = _nativeModel.GetArtmeshOpacity(MeshIndex);
            // Below 0.001 it returns false without touching the tint, which UpdateShowing treats
            // as hidden.
            if (opacity < 0.001f)
                return false;
            if (opacity != _Color.a)
            {
                _Color.a = opacity;
                propBlock.SetColor(materialColor, _Color);
                _meshRenderer.SetPropertyBlock(propBlock);
            }
            return true;
        }
        
        public void UpdateDepth()
        {
            LengthToCameraOffset = _nativeModel.GetArtmeshDepth(MeshIndex);
        }
        
        private void EnableRenderer(bool enable)
        {
            // An UpdateOnly piece is not Discard, so disabling it changes it to Discard; its
            // renderers are already off.
            if (enable ? status == MeshStatus.Enabled : status == MeshStatus.Discard)
                return;
            status = enable ? MeshStatus.Enabled : MeshStatus.Discard;
            _meshRenderer.enabled = enable;
            if (!enable && HasStencil())
            {
                var i = _stencilList.Count;
                for (int index = 0; index < i; index++)
                {
                    _stencilList[index].renderer.enabled = false;
                }
 
                _stencilBaseMeshRenderer.enabled = false;
            }
        }

        /// <summary>
        /// A mask is shown only when its source mesh is not Discard and its overlap byte is
        /// non-zero. It reads the other meshes' status as UpdateShowing last left it. When no mask
        /// matches, the base mask is hidden and this mesh is discarded; it is not re-enabled here.
        /// </summary>
        public void EnableStencilRenderer()
        {
            if (!HasStencil())
                return;
            bool matchNone = true;
            var i = _stencilList.Count;
            for (int index = 0; index < i; index++)
            {
                StencilInfo info = _stencilList[index];
                var match = info.mesh.status != MeshStatus.Discard;
                match = match && IsStencilOverlapped(index);
                
                info.renderer.enabled = match;
                matchNone &= !match;
            }
            // if no stencil overlaps, skip the base mask
            _stencilBaseMeshRenderer.enabled = !matchNone;

            if (matchNone)
            {
                // discard the mesh
                status = MeshStatus.Discard;
                _meshRenderer.enabled = false;
            }
        }

        public void UpdateShowing()
        {
            // When the native draw flag is zero, the short-circuit skips UpdateOpacity, so the
            // tint is not refreshed for hidden meshes.
            bool isOpacityOverZero = _nativeModel.GetArtmeshNeedToDraw(MeshIndex) != 0;
            EnableRenderer(isOpacityOverZero && UpdateOpacity());
            // When the flag is set but the opacity is under 0.001, the renderer is off and the
            // status becomes UpdateOnly rather than Discard.
            if (isOpacityOverZero && status == MeshStatus.Discard)
                status = MeshStatus.UpdateOnly;
        }

        public void SetupMainMaterial()
        {
            if (!HasValidResourceId)
            {
                Debug.LogError("[Live2D Euclid] Model has no valid texture resource ID.");
                return;
            }
            
            var textureFileName = _nativeModel.GetArtmeshTextureFileName(ResourceId);
            var sdk = configure.euclidBody;
            // The Model stencil mode depends on HasStencil, so InitializeStencilMesh has to run
            // first.
            var stencilMode = (HasStencil())
                ? MaterialManager.StencilMode.Model
                : MaterialManager.StencilMode.None;
            _meshRenderer.sharedMaterial = sdk.GetMaterial(textureFileName, stencilMode, BlendingMode);

            // With model id 3, the main material gets 8 and its masks get 7.
            var stencilRefValue = _nativeModel.InternalModelId * 2 + 2;
            _meshRenderer.sharedMaterial.SetInt(stencilRef2, stencilRefValue);
        }

        public void SetupStencilMaterial()
        {
            if (!HasStencil()) 
                return;

            var sdk = configure.euclidBody;
            _stencilBaseMeshRenderer.sharedMaterial = sdk.GetClippingBaseMaterial();
            
            var stencilRef = _nativeModel.InternalModelId * 2 + 1;
            _stencilBaseMeshRenderer.sharedMaterial.SetInt(stencilRef1, stencilRef);
            
            int i = _stencilList.Count;
            for (int index = 0; index < i; index++)
            {
                StencilInfo stencil = _stencilList[index];
                // Reads the source mesh's main texture, so SetupMainMaterial must already have run
                // on that mesh.
                Texture maskTexture = stencil.mesh._meshRenderer.sharedMaterial.mainTexture;
                stencil.renderer.sharedMaterial = sdk.GetMaterial(
                    maskTexture.name,
                    MaterialManager.StencilMode.Mask,
                    MaterialManager.BlendMode.None);
                stencil.renderer.sharedMaterial.SetInt(stencilRef1, stencilRef);
            }
        }

    }

}
