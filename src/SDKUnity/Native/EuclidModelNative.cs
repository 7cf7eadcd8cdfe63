/*
 * Wraps one native Euclid model, identified by an integer handle, and drives it from Unity each
 * frame. InitContext builds Unity meshes from the native art meshes, adds stencil clipping when
 * the body enables it, maps animated native bones to transforms under the configured root joint,
 * and can start a worker thread. Each frame, Update records the clock; without threading it also
 * pushes bone transforms and updates the native model at once. Draw then runs the native per-layer
 * draw and refreshes the Unity meshes. With threading, the worker runs the native update and draw,
 * parameter writes are queued, and the queue, bones and clock snapshot are applied only between
 * the worker's done signal and its next go-ahead.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace live2d.Euclid.SDKUnity.Native
{
    internal partial class EuclidModelNative : IDisposable
    {
        /// <summary>
        /// Copied from the stopwatches at the end of each Draw. The stopwatches are never reset
        /// here, so these are cumulative times since the object was created, not per-frame times.
        /// </summary>
        public TimeSpan cpuTimeOnUpdate { get; private set; }
        public TimeSpan cpuTimeOnRender { get; private set; }
        /// <summary>
        /// Called from Draw after any threaded pass has been awaited, so the update time includes
        /// the worker's last finished pass.
        /// </summary>
        private void gatherPerformanceCounter()
        {
            cpuTimeOnUpdate = _stopwatchUpdate.Elapsed;
            cpuTimeOnRender = _stopwatchRender.Elapsed;
        }

        /// <summary>
        /// The update stopwatch times ecdUpdate calls. The render stopwatch times both the native
        /// layer draw (on the worker when threading) and the Unity-side refresh in _draw. These do
        /// not overlap, because Draw waits for doneUpdate before running _draw.
        /// </summary>
        private System.Diagnostics.Stopwatch _stopwatchUpdate = new System.Diagnostics.Stopwatch();
        private System.Diagnostics.Stopwatch _stopwatchRender = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Holds only meshes with a valid resource id, so list positions can differ from native art
        /// mesh indices when meshes are dropped.
        /// </summary>
        private System.Collections.Generic.List<EuclidMesh> _euclidMeshList = new System.Collections.Generic.List<EuclidMesh>();
        /// <summary>
        /// Maps a bone name to a Transform, covering the root joint and its descendants; the first
        /// transform found with a given name wins.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, Transform> _fbxBonesUnderRootJoint = new System.Collections.Generic.Dictionary<string, Transform>();
        /// <summary>
        /// Holds entries only for native bones in Animation mode; read every frame by _updateBones.
        /// </summary>
        private System.Collections.Generic.List<TargetFBXBone> _targetFBXBoneList = new System.Collections.Generic.List<TargetFBXBone>();

        /// <summary>
        /// Also read at runtime: UseThread is checked again on every Draw, so threading can be
        /// switched on or off after initialization.
        /// </summary>
        internal readonly EuclidModelConfig configure;
        /// <summary>
        /// Handle from ecdCreateEuclidModel, passed to almost every native call and released in
        /// Dispose.
        /// </summary>
        internal readonly int InternalModelId;
        public Transform transform { get { return _parentTransform; } }

        private Transform _parentTransform;
        /// <summary>
        /// May be null; then no distance-based mesh scaling is applied.
        /// </summary>
        private Transform _cameraTransform;

        /// <summary>
        /// workerGoAhead releases the worker for one update-and-draw pass, and doneUpdate tells
        /// Draw that the pass has finished. Both are auto-reset, so each Set releases one wait.
        /// </summary>
        private Thread workerThread;
        private AutoResetEvent workerGoAhead;
        private AutoResetEvent doneUpdate;
        /// <summary>
        /// Set only by Dispose; the worker checks it each time it wakes.
        /// </summary>
        private bool terminateWorker = false;
        /// <summary>
        /// Mirrors configure.UseThread as of the last wakeUpdateThread call. It chooses between the
        /// immediate path and the queued path in Update, Draw, AdjustEulerAngle and
        /// SetParameterValue.
        /// </summary>
        private bool threading = false;
        /// <summary>
        /// Null means unscaled, and GetMeshScale then returns 1.
        /// </summary>
        private float? _scaleFactor = null;

        /// <summary>
        /// Time in whole milliseconds and frame delta in seconds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ClockData
        {
            public long time;
            public float deltaTime;
        }
        /// <summary>
        /// Written by Update every frame on the main thread.
        /// </summary>
        private ClockData clock;
        /// <summary>
        /// The snapshot that _update and _updateBones actually use. In threaded mode it is
        /// refreshed only in wakeUpdateThread while the worker is parked, so the worker never reads
        /// clock while it is being written.
        /// </summary>
        private ClockData ocupiteClock;

        /// <summary>
        /// Reused 16-float column-major buffers for matrices sent to native code, so no new array
        /// is needed each frame.
        /// </summary>
        private float[] _rootJointMatrix = new float[16];
        private float[] _modelMatrix = new float[16];

        /// <summary>
        /// One flag per native art mesh, rebuilt in every _draw. It is filled by GetStencilIds of
        /// each enabled mesh that has stencils, and an UpdateOnly mesh is refreshed only when its
        /// flag is set.
        /// </summary>
        private bool[] hasEnableMaskedMesh;

        /// <summary>
        /// Creates the native model right away. InitContext must run before Update, because
        /// _updateBones reads the parent transform and bone data that InitContext sets up.
        /// </summary>
        public EuclidModelNative(EuclidModelConfig configure)
        {
            this.configure = configure;
            InternalModelId = NativeInterface.ecdCreateEuclidModel();
        }

        /// <summary>
        /// Creates both events unsignaled and starts the worker, which blocks at once, then
        /// allocates the queue for parameter writes made while threading. InitContext calls it only
        /// when UseThread is set, and wakeUpdateThread calls it only when no worker exists yet.
        /// </summary>
        private void ensureThreading()
        {
            workerGoAhead = new AutoResetEvent(false);
            doneUpdate = new AutoResetEvent(false);
            workerThread = new Thread(workerMain);
            workerThread.Start();
            ensureParameterTempBuffer();
        }
        /// <summary>
        /// Runs at the end of Draw, after any threaded pass has been awaited, so the worker is idle
        /// here. If UseThread has turned false after a threaded frame, the queue is still flushed
        /// once, threading turns off, and the worker stays parked without a new release.
        /// </summary>
        private void wakeUpdateThread()
        {
            var value = configure.UseThread;
            // This is the first threaded frame when InitContext did not start a worker. Nothing
            // can have been queued yet, because threading was false, so the worker is only
            // created.
            if (value && (workerThread == null))
            {
                ensureThreading();
            }
            else if (threading)
            {
                // The snapshot is taken while the worker is parked after doneUpdate. Queued
                // parameter values are then sent before bone transforms, all ahead of the next
                // release.
                ocupiteClock = clock;
                ApplyPendingParameterValues();
                ApplyPendingBoneValues();
            }
            threading = value;

            if (threading)
            {
                // Releases exactly one worker pass; the next Draw waits for that pass's
                // doneUpdate.
                workerGoAhead.Set();
            }
        }

        /// <summary>
        /// Each Set of workerGoAhead buys one native update plus layer draw, followed by
        /// doneUpdate. Dispose sets terminateWorker and signals, so the pending wait returns and
        /// the loop condition ends the thread.
        /// </summary>
        private void workerMain()
        {
            workerGoAhead.WaitOne();	//Always wait firstly

            while (!terminateWorker)
            {
                // The update runs before the draw, so the layer draw reflects this pass's update.
                _update();
                _nativeDraw();

                doneUpdate.Set();
                workerGoAhead.WaitOne();
            }
        }

        /// <summary>
        /// Order matters. The transforms are stored first because the scale factor and bone setup
        /// read them. Every kept mesh must exist before any stencil mesh is built, since
        /// InitializeStencilMesh receives the whole list. The template object is destroyed last,
        /// after all meshes and stencil meshes have used it.
        /// </summary>
        public void InitContext(Transform parentTransform, Transform cameraTransform, bool isRight)
        {
            _parentTransform = parentTransform;
            _cameraTransform = cameraTransform;

            NativeInterface.ecdInitContext(InternalModelId);

            var body = configure.euclidBody;

            //Build Template Model
            var templateObject = EuclidMesh.CreateTemplateObject();
            // _parentTransform must already be set here. With no camera or zero distance the
            // factor stays null.
            UpdateMeshScaleFactor();

            int count = (int)NativeInterface.ecdGetArtmeshesNum(InternalModelId);

            // Meshes without a valid resource id are logged and skipped, so the later loops see
            // only kept meshes.
            for (int i = 0; i < count; i++)
            {
                var mesh = new EuclidMesh(i, this);
                if (!mesh.HasValidResourceId)
                {
                    Debug.LogWarningFormat("[Live2D Euclid] Drop ArtMesh \"{0}\" due to no valid texture.", mesh.IdName);
                    continue;
                }
                else
                {
                    _euclidMeshList.Add(mesh);
                    mesh.Initialize(isRight, templateObject);
                }
            }

            // Stencil meshes and stencil materials are built only when the body enables clipping.
            if (body.IsClippingEnabled)
            {
                for (int i = 0, count2 = _euclidMeshList.Count; i < count2; i++)
                {
                    _euclidMeshList[i].InitializeStencilMesh(_euclidMeshList, templateObject);
                }
            }

            for (int i = 0, count2 = _euclidMeshList.Count; i < count2; i++)
            {
                _euclidMeshList[i].SetupMainMaterial();
            }

            if (body.IsClippingEnabled)
            {
                for (int i = 0, count2 = _euclidMeshList.Count; i < count2; i++)
                {
                    _euclidMeshList[i].SetupStencilMaterial();
                }
            }

            // Sized by the native art mesh count rather than by the kept list, so there is a slot
            // for every native index even when meshes were dropped.
            hasEnableMaskedMesh = new bool[count];

            InitializeBones();

            // The worker starts here but stays parked until the first Draw releases it.
            if (configure.UseThread)
            {
                ensureThreading();
            }

            UnityEngine.Object.DestroyImmediate(templateObject);
        }

        /// <summary>
        /// Passes the body's native pointer to the native model.
        /// </summary>
        public void SetBody(EuclidBody body)
        {
            NativeInterface.ecdSetBody(InternalModelId, body.InternalBodyPtr);
        }

        public int GetArtmeshesNum()
        {
            return (int)NativeInterface.ecdGetArtmeshesNum(InternalModelId);
        }

        /// <summary>
        /// The two lengths let a caller size the buffers that GetArtmeshInfo fills through raw
        /// pointers.
        /// </summary>
        public void GetArtmeshInfoLength(int index, out int AMIdNameLength, out int resouceIdLength)
        {
            NativeInterface.ecdGetArtmeshInfoLength(InternalModelId, index, out AMIdNameLength, out resouceIdLength);
        }

        /// <summary>
        /// Native code writes through raw pointers, so both buffers must stay pinned and be at
        /// least the lengths reported by GetArtmeshInfoLength.
        /// </summary>
        public unsafe void GetArtmeshInfo(int index, byte* artmeshIdName, byte* ResourceId)
        {
            NativeInterface.ecdGetArtmeshInfo(InternalModelId, index, artmeshIdName, ResourceId);
        }

        public int GetArtmeshSortingOrder(int index)
        {
            return (int)NativeInterface.ecdGetArtmeshSortingOrder(InternalModelId, index);
        }

        public int GetArtmeshNeedToDraw(int index)
        {
            return (int)NativeInterface.ecdGetArtmeshNeedToDraw(InternalModelId, index);
        }

        public float GetArtmeshOpacity(int index)
        {
            return NativeInterface.ecdGetArtmeshOpacity(InternalModelId, index);
        }

        public float GetArtmeshDepth(int index)
        {
            return NativeInterface.ecdGetArtmeshDepth(InternalModelId, index);
        }

        public int GetArtmeshBlendMode(int index)
        {
            return NativeInterface.ecdGetArtmeshBlendMode(InternalModelId, index);
        }

        public float GetArtmeshStencilThreshold(int index)
        {
            return NativeInterface.ecdGetArtmeshStencilThreshold(InternalModelId, index);
        }

        public int GetArtmeshStencilNum(int index)
        {
            return NativeInterface.ecdGetArtmeshStencilNum(InternalModelId, index);
        }
        /// <summary>
        /// The buffer is sized from the length query for the same mesh and stencil index before the
        /// id is copied into it.
        /// </summary>
        public string GetArtmeshStencilId(int index, int stencilIndex)
        {
            byte[] id = new byte[NativeInterface.ecdGetArtmeshStencilIdLength(InternalModelId, index, stencilIndex)];
            NativeInterface.ecdGetArtmeshStencilId(InternalModelId, index, stencilIndex, id);
            return NativeInterface.GetString(id);
        }
        public IntPtr GetArtmeshStencilOverlaps(int index)
        {
            return NativeInterface.ecdGetArtmeshStencilOverlaps(InternalModelId, index);
        }
        /// <summary>
        /// Each vertex array is exposed as a length query plus a pointer query for the same art
        /// mesh index.
        /// </summary>
        public int GetArtmeshPositionsLength(int index)
        {
            return NativeInterface.ecdGetArtmeshPositionsLength(InternalModelId, index);
        }
        public IntPtr GetArtmeshPositionsPtr(int index)
        {
            return NativeInterface.ecdGetArtmeshPositionsPtr(InternalModelId, index);
        }
        public int GetArtmeshIndicesLength(int index)
        {
            return NativeInterface.ecdGetArtmeshIndicesLength(InternalModelId, index);
        }
        public IntPtr GetArtmeshIndicesPtr(int index)
        {
            return NativeInterface.ecdGetArtmeshIndicesPtr(InternalModelId, index);
        }
        public int GetArtmeshUVsLength(int index)
        {
            return NativeInterface.ecdGetArtmeshUVsLength(InternalModelId, index);
        }
        public IntPtr GetArtmeshUVsPtr(int index)
        {
            return NativeInterface.ecdGetArtmeshUVsPtr(InternalModelId, index);
        }

        /// <summary>
        /// Copies the native rectangle's four fields into a UnityEngine.Rect.
        /// </summary>
        public Rect GetArtmeshBounds(int index)
        {
            var rect = NativeInterface.ecdGetArtmeshBounds(InternalModelId, index);

            return new Rect(rect.x, rect.y, rect.width, rect.height);
        }

        /// <summary>
        /// The texture name is given without its ".png", as the textures are named.
        /// </summary>
        public unsafe string GetArtmeshTextureFileName(string resourceId)
        {
            // The id is zero-terminated before the native lookup. The name buffer is sized by its
            // own length query and then trimmed by NormalizedNameLength.
            byte[] id = GetNTBSBuffer(resourceId);
            byte[] fileName = new byte[NativeInterface.ecdGetArtmeshTextureFileNameLength(InternalModelId, id)];
            NativeInterface.ecdGetArtmeshTextureFileName(InternalModelId, id, fileName);
            fixed (byte* p = fileName)
            {
                return NativeInterface.GetString(p, NormalizedNameLength(p, fileName.Length));
            }
        }

        /// <summary>
        /// A zero-terminated copy of str, as the native calls that take a name or an id expect.
        /// </summary>
        private static unsafe byte[] GetNTBSBuffer(string str)
        {
            byte[] buffer = new byte[NativeInterface.GetNTBSCount(str)];
            fixed (byte* p = buffer)
            {
                NativeInterface.GetNTBS(str, p, buffer.Length);
            }
            return buffer;
        }

        /// <summary>
        /// Returns length minus 4 only when the buffer is longer than four bytes and ends in the
        /// bytes ".png". For example, "face.png" (8 bytes) gives 4, while a bare ".png" (4 bytes)
        /// is kept whole.
        /// </summary>
        private unsafe int NormalizedNameLength(byte* buffer, int length)
        {
            if (4 < length)
            {
                var c = buffer + length - 4;
                if (c[0] == '.' && c[1] == 'p' && c[2] == 'n' && c[3] == 'g')
                {
                    return length - 4;
                }
            }
            return length;
        }

        /// <summary>
        /// Shrinks in proportion to offset times scale over camera distance. With lossyScale.z 1
        /// and a distance of 5 the factor is 0.2, so an offset of 0.5 gives 0.9. With no factor it
        /// returns 1 for any offset.
        /// </summary>
        public float GetMeshScale(float offset)
        {
            if (_scaleFactor.HasValue)
            {
                return 1.0f - offset * _scaleFactor.Value;
            }
            else
            {
                return 1.0f;
            }
        }
        /// <summary>
        /// Recomputed at init and at the start of every _draw, so the factor follows the camera's
        /// current distance to the parent transform.
        /// </summary>
        private void UpdateMeshScaleFactor()
        {
            _scaleFactor = null;
            if (_cameraTransform == null) return;

            var distance = Vector3.Distance(_parentTransform.position, _cameraTransform.position);
            if (distance != 0)
            {
                _scaleFactor = _parentTransform.lossyScale.z / distance;
            }
        }


        /// <summary>
        /// Walks depth-first, adding each descendant by name. A child whose name is already
        /// recorded is skipped together with its whole subtree, because recursion only follows
        /// newly added children.
        /// </summary>
        private void getChildBone(Transform rootTransform)
        {
            for (var i = 0; i < rootTransform.childCount; i++)
            {
                var child = rootTransform.GetChild(i);

                if (!_fbxBonesUnderRootJoint.ContainsKey(child.name))
                {
                    _fbxBonesUnderRootJoint.Add(child.name, child);
                    getChildBone(child);
                }
            }
        }
        /// <summary>
        /// BoneUpdateMode holds the integers reported by ecdGetBoneState. InitialRotation is
        /// captured from the target in the constructor, so the target transform must not be null
        /// there.
        /// </summary>
        internal struct TargetFBXBone
        {
            internal enum BoneUpdateMode
            {
                NotIntialized = -1,
                Physics = 0,
                Animation,
                Static,
            }
            internal BoneUpdateMode UpdateMode { get; set; }		// Updata Mode
            internal Transform TargetTransform { get; set; }			// Attach 先 Transform
            internal int Id { get; set; }
            internal string targetBoneName { get; set; }
            internal TargetFBXBone(int id, BoneUpdateMode updateMode, Transform targetTransform, string targetBoneName)
            {
                this.UpdateMode = updateMode;
                this.TargetTransform = targetTransform;
                this.Id = id;
                this.targetBoneName = targetBoneName;
                this.InitialRotation = TargetTransform.rotation;
            }
            internal Quaternion InitialRotation
            {
                get;
                set;
            }
        }
        /// <summary>
        /// Calling this a second time on the same instance throws, because Add rejects the root
        /// name already in the dictionary. It reads each native bone's name, update mode and target
        /// joint name, keeps only Animation bones, then sends the initial root joint matrix and
        /// initializes the native 3D state.
        /// </summary>
        public void InitializeBones()
        {
            // RootJointＴransformはFBXsのRoot TransformまたはFBXのなかの一部Transform
            Transform rootJointTransform = this.configure.RootJoint;

            this._fbxBonesUnderRootJoint.Add(rootJointTransform.name, rootJointTransform);
            getChildBone(rootJointTransform);

            // FBXの設定
            int cEuclidBone = (int)NativeInterface.ecdGetBonesNum(InternalModelId);
            for (int i = 0; i < cEuclidBone; i++)
            {
                byte[] bEuclidBoneName = new byte[(int)NativeInterface.ecdGetBoneNameLength(InternalModelId, i)];
                // Starts at -1, the NotIntialized value, so a bone stays ignored if the native
                // call leaves it unchanged.
                int BoneUpdateMode = -1;
                NativeInterface.ecdGetBoneState(InternalModelId, i, bEuclidBoneName, ref BoneUpdateMode);
                string stringEuclidBone = NativeInterface.GetString(bEuclidBoneName);

                byte[] bFBXBoneName = new byte[(int)NativeInterface.ecdGetBoneTargetJointNameLength(InternalModelId, i)];
                NativeInterface.ecdGetBoneTargetJointName(InternalModelId, i, bFBXBoneName);
                string stringFBXBone = NativeInterface.GetString(bFBXBoneName);

                // Any value other than Animation, including Physics, Static and unknown integers,
                // falls through without creating an entry.
                TargetFBXBone.BoneUpdateMode _BoneUpdateMode = (TargetFBXBone.BoneUpdateMode)BoneUpdateMode;
                switch (_BoneUpdateMode)
                {
                    case TargetFBXBone.BoneUpdateMode.NotIntialized:
                        break;
                    case TargetFBXBone.BoneUpdateMode.Animation:
                        // The bone follows the joint named by its target, or RootJoint when no joint
                        // under it has that name. InitialRotation is that joint's rotation now.
                        Transform targetJoint;
                        if (!_fbxBonesUnderRootJoint.TryGetValue(stringFBXBone, out targetJoint)) targetJoint = this.configure.RootJoint;
                        var target = new TargetFBXBone(i, TargetFBXBone.BoneUpdateMode.Animation, targetJoint, stringEuclidBone);
                        _targetFBXBoneList.Add(target);
                        break;
                    default:
                        break;
                }
            }

            // The initial root joint matrix is in place before ecdInitializeInformation3D runs.
            this.SetRootJointMatrix(configure.rootOffset, this.configure.rootRotation, true);
            NativeInterface.ecdInitializeInformation3D(this.InternalModelId);
        }

        /// <summary>
        /// Pushes each Animation bone's world position and rotation change, then the model matrix,
        /// root joint matrix and physics step in seconds, and only then asks native code to update
        /// its 3D information. It runs on the main thread: directly from Update when not threading,
        /// otherwise from wakeUpdateThread while the worker is idle.
        /// </summary>
        private void _updateBones()
        {
            // BodyTransformの決定
            for (int i = 0, count = this._targetFBXBoneList.Count; i < count; i++)
            {
                TargetFBXBone FBXbone = this._targetFBXBoneList[i];
                switch (FBXbone.UpdateMode)
                {
                    case TargetFBXBone.BoneUpdateMode.Animation:
                        Transform targetTransform = FBXbone.TargetTransform;
                        // A target whose Unity object has been destroyed compares equal to null
                        // and is skipped for the frame.
                        if (targetTransform != null)
                        {
                            // Sends the target joint's current rotation relative to the rotation
                            // captured when the bone entry was created.
                            Quaternion diff = targetTransform.rotation * Quaternion.Inverse(FBXbone.InitialRotation);
                            NativeInterface.ecdSetAnimationBoneTransform(this.InternalModelId,
                                FBXbone.Id,
                                targetTransform.position.x,
                                targetTransform.position.y,
                                targetTransform.position.z,
                                diff.x,
                                diff.y,
                                diff.z,
                                diff.w);
                        }
                        break;
                    default:
                        break;
                }
            }

            SetModelMatrix(this._parentTransform);
            SetRootJointMatrix(this.configure.rootOffset, this.configure.rootRotation, false);
            NativeInterface.ecdSetPhysicsElapsedTime(this.InternalModelId, this.ocupiteClock.deltaTime);
            NativeInterface.ecdUpdateInformation3D(this.InternalModelId);
        }

        /// <summary>
        /// Computes local-to-world times X negation times rotation, so a point is rotated first,
        /// then mirrored in X, then moved to world space. The result is copied column by column
        /// (index = column * 4 + row, so m03, m13 and m23 land at 12 to 14) and sent as the neck
        /// joint matrix.
        /// </summary>
        private void SetRootJointMatrix(Transform transform, Quaternion rotation, bool inverse)
        {
            var localToWorldMatrix46SX = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(-1, 1, 1));
            Matrix4x4 mat = transform.localToWorldMatrix * localToWorldMatrix46SX * Matrix4x4.TRS(Vector3.zero, rotation, Vector3.one);

            _rootJointMatrix[0] = mat.m00;
            _rootJointMatrix[1] = mat.m10;
            _rootJointMatrix[2] = mat.m20;
            _rootJointMatrix[3] = mat.m30;
            _rootJointMatrix[4] = mat.m01;
            _rootJointMatrix[5] = mat.m11;
            _rootJointMatrix[6] = mat.m21;
            _rootJointMatrix[7] = mat.m31;
            _rootJointMatrix[8] = mat.m02;
            _rootJointMatrix[9] = mat.m12;
            _rootJointMatrix[10] = mat.m22;
            _rootJointMatrix[11] = mat.m32;
            _rootJointMatrix[12] = mat.m03;
            _rootJointMatrix[13] = mat.m13;
            _rootJointMatrix[14] = mat.m23;
            _rootJointMatrix[15] = mat.m33;

            NativeInterface.ecdSetNeckJointMatrix(this.InternalModelId, _rootJointMatrix);
        }

        /// <summary>
        /// Takes the transform's world-to-local matrix with X negated afterwards, copied in the
        /// same column-major layout as the root joint matrix.
        /// </summary>
        private void SetModelMatrix(Transform transform)
        {
            var transformWorldToLocalMatrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(-1, 1, 1)) * transform.worldToLocalMatrix;

            _modelMatrix[0] = transformWorldToLocalMatrix.m00;
            _modelMatrix[1] = transformWorldToLocalMatrix.m10;
            _modelMatrix[2] = transformWorldToLocalMatrix.m20;
            _modelMatrix[3] = transformWorldToLocalMatrix.m30;
            _modelMatrix[4] = transformWorldToLocalMatrix.m01;
            _modelMatrix[5] = transformWorldToLocalMatrix.m11;
            _modelMatrix[6] = transformWorldToLocalMatrix.m21;
            _modelMatrix[7] = transformWorldToLocalMatrix.m31;
            _modelMatrix[8] = transformWorldToLocalMatrix.m02;
            _modelMatrix[9] = transformWorldToLocalMatrix.m12;
            _modelMatrix[10] = transformWorldToLocalMatrix.m22;
            _modelMatrix[11] = transformWorldToLocalMatrix.m32;
            _modelMatrix[12] = transformWorldToLocalMatrix.m03;
            _modelMatrix[13] = transformWorldToLocalMatrix.m13;
            _modelMatrix[14] = transformWorldToLocalMatrix.m23;
            _modelMatrix[15] = transformWorldToLocalMatrix.m33;

            NativeInterface.ecdSetModelMatrix(this.InternalModelId, _modelMatrix);
        }

        private void ApplyPendingBoneValues()
        {
            _updateBones();
        }

        /// <summary>
        /// Records the frame time on every call. Without threading it also snapshots the clock and
        /// runs bones and the native update immediately. With threading, bones are pushed and the
        /// update runs later, from Draw.
        /// </summary>
        public void Update()
        {
            // Converts seconds to whole milliseconds, truncated: 1.2345 s becomes 1234.
            clock.time = (long)(Time.time * 1000);
            clock.deltaTime = Time.deltaTime;

            if (!threading)
            {
                ocupiteClock = clock;
                _updateBones();
                _update();
            }
        }

        /// <summary>
        /// Runs on the worker when threading, otherwise on the main thread. It always reads the
        /// ocupiteClock snapshot, never clock.
        /// </summary>
        private void _update()
        {
            _stopwatchUpdate.Start();
            NativeInterface.ecdSetClock(ocupiteClock.time);
            NativeInterface.ecdUpdate(this.InternalModelId);
            _stopwatchUpdate.Stop();
        }

        /// <summary>
        /// When threading, it waits for the worker's pass and then refreshes the Unity meshes.
        /// threading only becomes true in the same call that releases the worker, so that wait
        /// always has a pass to end it. Without threading, Draw runs the native layer draw itself
        /// first. Either way it then reads the timers and calls wakeUpdateThread for the next
        /// frame.
        /// </summary>
        public void Draw()
        {
            if (threading)
            {
                doneUpdate.WaitOne();
                _draw();
            }
            else
            {
                _nativeDraw();
                _draw();
            }
            gatherPerformanceCounter();
            wakeUpdateThread();
        }

        private void _nativeDraw()
        {
            _stopwatchRender.Start();

            NativeInterface.ecdDrawEachLayer(this.InternalModelId);

            _stopwatchRender.Stop();
        }

        /// <summary>
        /// Works in three passes: clear the flags, update visibility while enabled stencil meshes
        /// fill in flags, then refresh. The flag pass must finish before the refresh pass, since a
        /// mesh later in the list can set an earlier mesh's flag.
        /// </summary>
        private void _draw()
        {
            _stopwatchRender.Start();

            this.UpdateMeshScaleFactor();

            for (int i = 0, count = _euclidMeshList.Count; i < count; i++)
            {
                hasEnableMaskedMesh[i] = false;
            }
            for (int i = 0, count = _euclidMeshList.Count; i < count; ++i)
            {
                var mesh = _euclidMeshList[i];
                mesh.UpdateShowing();
                if ((mesh.status == EuclidMesh.MeshStatus.Enabled) && mesh.HasStencil())
                {
                    mesh.GetStencilIds(hasEnableMaskedMesh);
                }
            }
            for (int i = 0, count = _euclidMeshList.Count; i < count; ++i)
            {
                var mesh = _euclidMeshList[i];
                var status = mesh.status;
                // Meshes whose status is the enum's default value get no update. UpdateOnly meshes
                // get depth and positions only when flagged, and Enabled meshes also enable their
                // stencil renderer and update draw order.
                if (status != default(EuclidMesh.MeshStatus))
                {
                    if (status != EuclidMesh.MeshStatus.UpdateOnly || hasEnableMaskedMesh[mesh.MeshIndex])
                    {
                        mesh.UpdateDepth();
                        mesh.UpdatePositions();
                        if (status == EuclidMesh.MeshStatus.Enabled)
                        {
                            mesh.EnableStencilRenderer();
                            mesh.UpdateDrawOrder();
                        }
                    }
                }
            }

            _stopwatchRender.Stop();
        }

        /// <summary>
        ///	 Temp Properies for Threading
        /// </summary>
        private void ensureParameterTempBuffer()
        {
            var parameterCount = NativeInterface.ecdGetParameterNum(InternalModelId);
            pendingParameter = new System.Collections.Generic.List<TempParameterKeyValuePair>();
            pendingParameter.Capacity = parameterCount;
        }
        /// <summary>
        /// Holds the last value passed to AdjustEulerAngle while threading.
        /// </summary>
        private Vector3 pendingEuler = new Vector3();
        /// <summary>
        /// Queued parameter writes, at most one entry per name. It is created only by
        /// ensureParameterTempBuffer, so it stays null until threading has been set up.
        /// </summary>
        private System.Collections.Generic.List <TempParameterKeyValuePair>
            pendingParameter;
        struct TempParameterKeyValuePair
        {
            public string name;
            public float value;
        };

        /// <summary>
        /// While threading, returns the value from the previous call and stores the new one. For
        /// example, calls with A and then B return the zero vector and then A. Without threading it
        /// returns the value unchanged.
        /// </summary>
        public Vector3 AdjustEulerAngle(Vector3 value)
        {
            if (threading)
            {
                Vector3 current = pendingEuler;
                pendingEuler = value;
                return current;

            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// Searches linearly by exact name and returns -1 when the name is absent.
        /// </summary>
        private int findPendingIndex(string name)
        {
            for (int i = 0, count = pendingParameter.Count; i < count; i++)
            {
                if (pendingParameter[i].name == name)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// When threading, writes are queued, and a later write to the same name before the next
        /// flush replaces the earlier one, so only the latest value reaches native code.
        /// </summary>
        public void SetParameterValue(string parameterName, float value)
        {
            if (threading)
            {
                int found;
                if ((found = findPendingIndex(parameterName))
                    == -1)
                {
                    pendingParameter.Add(new TempParameterKeyValuePair()
                    {
                        name = parameterName,
                        value = value
                    });
                }
                else
                {
                    pendingParameter[found] = new TempParameterKeyValuePair()
                    {
                        name = parameterName,
                        value = value
                    };
                }
            }
            else
            {
                _setParameterValue(parameterName, value);
            }
        }

        private void _setParameterValue(string parameterName, float value)
        {
            NativeInterface.ecdSetParameterValue(InternalModelId, GetNTBSBuffer(parameterName), value);
        }

        /// <summary>
        /// Reads native state directly, so while threading a value queued by SetParameterValue is
        /// not visible until wakeUpdateThread flushes it.
        /// </summary>
        public float GetParameterValue(string parameterName)
        {
            return NativeInterface.ecdGetParameterValue(InternalModelId, GetNTBSBuffer(parameterName));
        }

        /// <summary>
        /// Applies entries in insertion order, then empties the queue; it is only called while the
        /// worker is parked.
        /// </summary>
        private void ApplyPendingParameterValues()
        {
            for (int i = 0, count = pendingParameter.Count; i < count; i++)
            {
                _setParameterValue(pendingParameter[i].name, pendingParameter[i].value);
            }
            pendingParameter.Clear();
        }

        /// <summary>
        /// Builds one ParameterInfo per native parameter index, sizing each name buffer by its own
        /// length query.
        /// </summary>
        public ParameterInfo[] GetParametersInfo()
        {
            int parameterCount = (int)NativeInterface.ecdGetParameterNum(this.InternalModelId);
            ParameterInfo[] list = new ParameterInfo[parameterCount];

            for (int i = 0; i < parameterCount; i++)
            {
                byte[] nameBuffer = new byte[(int)NativeInterface.ecdGetParameterNameLength(this.InternalModelId, i)];
                float min, max, val;
                NativeInterface.ecdGetParameterInfo(this.InternalModelId, i, nameBuffer, out min, out max, out val);
                list[i] = new ParameterInfo(NativeInterface.GetString(nameBuffer), min, max, val);
            }
            return list;
        }



        /// <summary>
        ///Implementation of IDisposable.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Skips the finalizer once Dispose has run.
            GC.SuppressFinalize(this);
        }

        ~EuclidModelNative()
        {
            Dispose(false);
        }

        bool disposed = false;

        /// <summary>
        /// The flag makes any second call return at once. Both the disposing and finalizer paths do
        /// the same work.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }
            this.disposed = true;


            // The stop flag and signal come before Join, or Join would block on a parked worker.
            // If the worker is mid-pass, the auto-reset event stays set, so its next wait returns
            // at once and the loop ends. The events are disposed only after Join.
            if (workerThread != null)
            {
                terminateWorker = true;
                workerGoAhead.Set();
            }

            if (workerThread != null)
            {
                workerThread.Join();
                workerGoAhead.Dispose();
                doneUpdate.Dispose();
            }

            // Released only after the worker has ended, so no update or draw still runs on it.
            NativeInterface.ecdRelease(InternalModelId);

            return;
        }
    }
}
