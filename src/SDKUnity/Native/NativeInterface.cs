/*
 * P/Invoke bindings to the native library named by import, plus UTF-8 helpers for passing strings
 * across the boundary. Functions with the Static suffix work on an IntPtr body handle from
 * ecdCreateBody, which ecdReleaseBody takes back. The others address a model by an int id.
 * Variable-length text comes back in two calls: a Length query sizes a caller-allocated byte
 * buffer, and the matching getter fills it. Many functions have a Byte[] overload and a Byte*
 * overload that bind to the same entry point, so callers can pass either a managed array or memory
 * they have already fixed or stack-allocated. GetNTBSCount and GetNTBS build null-terminated UTF-8
 * input, and GetString decodes bytes returned by the library.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace live2d.Euclid.SDKUnity.Native
{
    /// <summary>
    /// Provides methods for interacting with the Native Engine.
    /// </summary>
    internal static class NativeInterface
    {
#pragma warning disable IDE1006 // Naming Styles
        #region Native-Standalone-Static



        /// <summary>
        /// Result sizes the buffer passed to ecdGetCanvasRootJointNameStatic for the same body.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetCanvasRootJointNameLengthStatic))]
        internal static extern int ecdGetCanvasRootJointNameLengthStatic(IntPtr body);

        [DllImport(import, EntryPoint = nameof(ecdGetCanvasRootJointNameStatic))]
        internal static extern void ecdGetCanvasRootJointNameStatic(IntPtr body, Byte[] jointName);

        /// <summary>
        /// Same entry point as the array overload; the pointer must stay valid and fixed for the
        /// duration of the call.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetCanvasRootJointNameStatic))]
        internal static unsafe extern void ecdGetCanvasRootJointNameStatic(IntPtr body, Byte* jointName);


        /// <summary>
        /// The body-handle canvas getters return their value directly, whereas the id-based ones
        /// further down write through out parameters.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetCanvasOffsetXStatic))]
        internal static extern float ecdGetCanvasOffsetXStatic(IntPtr body);

        [DllImport(import, EntryPoint = nameof(ecdGetCanvasOffsetYStatic))]
        internal static extern float ecdGetCanvasOffsetYStatic(IntPtr body);

        [DllImport(import, EntryPoint = nameof(ecdGetCanvasOffsetZStatic))]
        internal static extern float ecdGetCanvasOffsetZStatic(IntPtr body);


        /// <summary>
        /// Width and height are unsigned 32-bit values, so converting them to int for arithmetic
        /// must allow for values above int.MaxValue.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetCanvasHeightStatic))]
        internal static extern UInt32 ecdGetCanvasHeightStatic(IntPtr body);

        [DllImport(import, EntryPoint = nameof(ecdGetCanvasWidthStatic))]
        internal static extern UInt32 ecdGetCanvasWidthStatic(IntPtr body);


        [DllImport(import, EntryPoint = nameof(ecdGetCanvasScaleStatic))]
        internal static extern float ecdGetCanvasScaleStatic(IntPtr body);


        #endregion


        #region Native-Model-Canvas

        #region Size Getters

        /// <summary>
        /// Id-based counterpart of ecdGetCanvasRootJointNameLengthStatic, sizing the buffer for
        /// ecdGetCanvasInfo_rootJointName.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetCanvasInfo_rootJointNameLength))]
        internal static extern int ecdGetCanvasInfo_rootJointNameLength(int id);

        #endregion

        #region Value Getters


        [DllImport(import, EntryPoint = nameof(ecdGetCanvasInfo_rootJointName))]
        internal static extern void ecdGetCanvasInfo_rootJointName(int id, Byte[] jointName);

        [DllImport(import, EntryPoint = nameof(ecdGetCanvasInfo_rootJointName))]
        internal static unsafe extern void ecdGetCanvasInfo_rootJointName(int id, Byte* jointName);


        /// <summary>
        /// Offsets are delivered through out parameters rather than the return value, unlike
        /// ecdGetCanvasOffsetXStatic.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetCanvasInfo_offsetX))]
        internal static extern void ecdGetCanvasInfo_offsetX(int id, out float x);

        [DllImport(import, EntryPoint = nameof(ecdGetCanvasInfo_offsetY))]
        internal static extern void ecdGetCanvasInfo_offsetY(int id, out float y);

        [DllImport(import, EntryPoint = nameof(ecdGetCanvasInfo_offsetZ))]
        internal static extern void ecdGetCanvasInfo_offsetZ(int id, out float z);


        [DllImport(import, EntryPoint = nameof(ecdGetCanvasInfo_height))]
        internal static extern void ecdGetCanvasInfo_height(int id, out UInt32 height);

        [DllImport(import, EntryPoint = nameof(ecdGetCanvasInfo_width))]
        internal static extern void ecdGetCanvasInfo_width(int id, out UInt32 width);


        /// <summary>
        /// Unlike the other id-based canvas getters, scale is returned directly.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetCanvasInfo_scale))]
        internal static extern float ecdGetCanvasInfo_scale(int id);


        #endregion

        #endregion


        #region Native-Anchor



        /// <summary>
        /// length is the byte count of buffer. The returned handle is the body argument of the
        /// Static functions and of ecdSetBody.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdCreateBody))]
        internal static extern IntPtr ecdCreateBody(Byte[] buffer, int length);

        [DllImport(import, EntryPoint = nameof(ecdCreateBody))]
        internal static unsafe extern IntPtr ecdCreateBody(Byte* buffer, int length);


        /// <summary>
        /// Hands a handle from ecdCreateBody back to the library. The handle should not be passed
        /// to any other function after this call.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdReleaseBody))]
        internal static extern void ecdReleaseBody(IntPtr anchor);

        #endregion



        #region Native-Model

        #region Lifecycle

        /// <summary>
        /// Returns an int, the same type as the id argument used by the model functions below.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdCreateEuclidModel))]
        internal static extern int ecdCreateEuclidModel();

        /// <summary>
        /// length is the number of bytes in buffer; the int result is a native status that these
        /// bindings do not interpret.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdLoadModel))]
        internal static extern int ecdLoadModel(int id, Byte[] buffer, int length);

        [DllImport(import, EntryPoint = nameof(ecdLoadModel))]
        internal static unsafe extern int ecdLoadModel(int id, Byte* buffer, int length);

        [DllImport(import, EntryPoint = nameof(ecdInitContext))]
        internal static extern void ecdInitContext(int id);
        
        /// <summary>
        /// Associates a body handle from ecdCreateBody with the model id.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdSetBody))]
        internal static extern void ecdSetBody(int id, IntPtr body);

        [DllImport(import, EntryPoint = nameof(ecdDrawEachLayer))]
        internal static extern int ecdDrawEachLayer(int id);

        [DllImport(import, EntryPoint = nameof(ecdUpdate))]
        internal static extern int ecdUpdate(int id);

        [DllImport(import, EntryPoint = nameof(ecdRelease))]
        internal static extern int ecdRelease(int id);

        /// <summary>
        /// Takes no id and acts on every model at once.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdReleaseAll))]
        internal static extern int ecdReleaseAll();


        /// <summary>
        /// Takes no id, so the clock is shared by all models.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdSetClock))]
        internal static extern void ecdSetClock(Int64 time);

        #endregion

        #region Artmesh-Getters

        /// <summary>
        /// The count of artmeshes; the artmesh getters below take an index alongside the model id.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshesNum))]
        internal static extern int ecdGetArtmeshesNum(int id);


        /// <summary>
        /// Returns both lengths in one call so that both buffers for ecdGetArtmeshInfo can be
        /// allocated before fetching them.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshInfoLength))]
        internal static extern void ecdGetArtmeshInfoLength(int id, int index, out int AMIdNameLength, out int resouceIdLength);


        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshInfo))]
        internal static extern void ecdGetArtmeshInfo(int id, int index, Byte[] artmeshIdName, Byte[] ResourceId);

        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshInfo))]
        internal static unsafe extern void ecdGetArtmeshInfo(int id, int index, Byte* artmeshIdName, Byte* ResourceId);


        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshSortingOrder))]
        internal static extern int ecdGetArtmeshSortingOrder(int id, int index);

        /// <summary>
        /// Returns an int flag rather than a bool.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshNeedToDraw))]
        internal static extern int ecdGetArtmeshNeedToDraw(int id, int index);

        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshOpacity))]
        internal static extern float ecdGetArtmeshOpacity(int id, int index);

        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshDepth))]
        internal static extern float ecdGetArtmeshDepth(int id, int index);

        /// <summary>
        /// The blend mode arrives as a raw int.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshBlendMode))]
        internal static extern int ecdGetArtmeshBlendMode(int internalModelId, int index);


        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshStencilThreshold))]
        internal static extern float ecdGetArtmeshStencilThreshold(int id, int index);

        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshStencilNum))]
        internal static extern int ecdGetArtmeshStencilNum(int id, int index);

        /// <summary>
        /// Stencil ids are addressed by a second index, stencilIndex, in addition to the artmesh
        /// index.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshStencilIdLength))]
        internal static extern int ecdGetArtmeshStencilIdLength(int id, int index, int stencilIndex);

        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshStencilId))]
        internal static extern void ecdGetArtmeshStencilId(int id, int index, int stencilIndex, Byte[] Id);

        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshStencilId))]
        internal static unsafe extern void ecdGetArtmeshStencilId(int id, int index, int stencilIndex, Byte* Id);

        /// <summary>
        /// Returns a raw native pointer; its contents are not described by these bindings.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshStencilOverlaps))]
        internal static extern IntPtr ecdGetArtmeshStencilOverlaps(int id, int index);


        /// <summary>
        /// Each Ptr function points into native memory whose size is given by the matching Length
        /// function; reading it requires Marshal or unsafe code.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshPositionsLength))]
        internal static extern int ecdGetArtmeshPositionsLength(int id, int index);

        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshPositionsPtr))]
        internal static extern IntPtr ecdGetArtmeshPositionsPtr(int id, int index);


        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshIndicesLength))]
        internal static extern int ecdGetArtmeshIndicesLength(int id, int index);

        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshIndicesPtr))]
        internal static extern IntPtr ecdGetArtmeshIndicesPtr(int id, int index);


        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshUVsLength))]
        internal static extern int ecdGetArtmeshUVsLength(int id, int index);

        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshUVsPtr))]
        internal static extern IntPtr ecdGetArtmeshUVsPtr(int id, int index);


        /// <summary>
        /// Returned by value as the Rect struct below, so that struct's field layout has to match
        /// what the native side returns.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshBounds))]
        internal static extern Rect ecdGetArtmeshBounds(int id, int index);


        /// <summary>
        /// resourceId is a byte string such as the ResourceId filled by ecdGetArtmeshInfo.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshTextureFileNameLength))]
        internal static extern int ecdGetArtmeshTextureFileNameLength(int id, Byte[] resourceId);

        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshTextureFileNameLength))]
        internal static unsafe extern int ecdGetArtmeshTextureFileNameLength(int id, Byte* resourceId);


        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshTextureFileName))]
        internal static extern void ecdGetArtmeshTextureFileName(int id, Byte[] resourceId, Byte[] fileName);

        [DllImport(import, EntryPoint = nameof(ecdGetArtmeshTextureFileName))]
        internal static unsafe extern void ecdGetArtmeshTextureFileName(int id, Byte* resourceId, Byte* fileName);

        #endregion


        #region Parameter-Getters / Setters

        /// <summary>
        /// Static parameter functions read metadata straight from a body handle, with no model id
        /// involved.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetParameterNumStatic))]
        internal static extern int ecdGetParameterNumStatic(IntPtr body);


        [DllImport(import, EntryPoint = nameof(ecdGetParameterNameLengthStatic))]
        internal static extern int ecdGetParameterNameLengthStatic(IntPtr body, int index);

        [DllImport(import, EntryPoint = nameof(ecdGetParameterNameStatic))]
        internal static extern void ecdGetParameterNameStatic(IntPtr body, int index, Byte[] name);

        [DllImport(import, EntryPoint = nameof(ecdGetParameterNameStatic))]
        internal static unsafe extern void ecdGetParameterNameStatic(IntPtr body, int index, Byte* name);

        /// <summary>
        /// These three return one value each; ecdGetParameterInfoStatic returns the name and all
        /// three values in a single call.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetParameterDefaultStatic))]
        internal static extern float ecdGetParameterDefaultStatic(IntPtr body, int index);

        [DllImport(import, EntryPoint = nameof(ecdGetParameterMinimumStatic))]
        internal static extern float ecdGetParameterMinimumStatic(IntPtr body, int index);

        [DllImport(import, EntryPoint = nameof(ecdGetParameterMaximumStatic))]
        internal static extern float ecdGetParameterMaximumStatic(IntPtr body, int index);

        /// <summary>
        /// name must already be sized using ecdGetParameterNameLengthStatic for the same index.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetParameterInfoStatic))]
        internal static extern void ecdGetParameterInfoStatic(IntPtr body, int parameterIndex, Byte[] name, out float defaultValue, out float minimumValue, out float maximumValue);

        [DllImport(import, EntryPoint = nameof(ecdGetParameterInfoStatic))]
        internal static unsafe extern void ecdGetParameterInfoStatic(IntPtr body, int parameterIndex, Byte* name, out float defaultValue, out float minimumValue, out float maximumValue);


        [DllImport(import, EntryPoint = nameof(ecdGetParameterNum))]
        internal static extern int ecdGetParameterNum(int id);


        [DllImport(import, EntryPoint = nameof(ecdGetParameterNameLength))]
        internal static extern int ecdGetParameterNameLength(int id, int index);


        /// <summary>
        /// Id-based form of ecdGetParameterInfoStatic; size name with ecdGetParameterNameLength.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetParameterInfo))]
        internal static extern void ecdGetParameterInfo(int id, int parameterIndex, Byte[] name, out float defaultValue, out float minimumValue, out float maximumValue);

        [DllImport(import, EntryPoint = nameof(ecdGetParameterInfo))]
        internal static unsafe extern void ecdGetParameterInfo(int id, int parameterIndex, Byte* name, out float defaultValue, out float minimumValue, out float maximumValue);


        /// <summary>
        /// Parameters are looked up by name bytes rather than by index; GetNTBS produces the
        /// null-terminated UTF-8 form of such a name.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetParameterValue))]
        internal static extern float ecdGetParameterValue(int id, Byte[] parameterName);

        [DllImport(import, EntryPoint = nameof(ecdGetParameterValue))]
        internal static unsafe extern float ecdGetParameterValue(int id, Byte* parameterName);

        /// <summary>
        /// Set, add and multiply each return an int result that is not interpreted here.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdSetParameterValue))]
        internal static extern int ecdSetParameterValue(int id, Byte[] parameterName, float value);

        [DllImport(import, EntryPoint = nameof(ecdSetParameterValue))]
        internal static unsafe extern int ecdSetParameterValue(int id, Byte* parameterName, float value);

        [DllImport(import, EntryPoint = nameof(ecdAddParameterValue))]
        internal static extern int ecdAddParameterValue(int id, Byte[] parameterName, float value);

        [DllImport(import, EntryPoint = nameof(ecdAddParameterValue))]
        internal static unsafe extern int ecdAddParameterValue(int id, Byte* parameterName, float value);

        [DllImport(import, EntryPoint = nameof(ecdMultParameterValue))]
        internal static extern int ecdMultParameterValue(int id, Byte[] parameterName, float value);

        [DllImport(import, EntryPoint = nameof(ecdMultParameterValue))]
        internal static unsafe extern int ecdMultParameterValue(int id, Byte* parameterName, float value);

        #endregion

        #region Bone-Getters /Setters



        [DllImport(import, EntryPoint = nameof(ecdGetBonesNum))]
        internal static extern int ecdGetBonesNum(int id);

        [DllImport(import, EntryPoint = nameof(ecdGetBoneNameLength))]
        internal static extern int ecdGetBoneNameLength(int id, int boneIndex);

        [DllImport(import, EntryPoint = nameof(ecdGetBoneTargetJointNameLength))]
        internal static extern int ecdGetBoneTargetJointNameLength(int id, int boneIndex);


        /// <summary>
        /// The buffer is sized using ecdGetBoneTargetJointNameLength.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetBoneTargetJointName))]
        internal static extern int ecdGetBoneTargetJointName(int id, int boneIndex, Byte[] targetJoint);

        [DllImport(import, EntryPoint = nameof(ecdGetBoneTargetJointName))]
        internal static unsafe extern int ecdGetBoneTargetJointName(int id, int boneIndex, Byte* targetJoint);

        /// <summary>
        /// mode is passed by ref, so the caller's current value goes in and the native side can
        /// overwrite it.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdGetBoneState))]
        internal static extern void ecdGetBoneState(int id, int boneIndex, Byte[] name, ref int mode);

        [DllImport(import, EntryPoint = nameof(ecdGetBoneState))]
        internal static unsafe extern void ecdGetBoneState(int id, int boneIndex, Byte* name, ref int mode);

        /// <summary>
        /// Position is x, y, z, and rotation is four components rx, ry, rz, rw.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdSetAnimationBoneTransform))]
        internal static extern void ecdSetAnimationBoneTransform
        (
            int id
            , int boneIndex
            , float x, float y, float z
            , float rx, float ry, float rz, float rw
        );


        /// <summary>
        /// The 4x4 matrix is passed as a flat array or pointer of floats.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdSetNeckJointMatrix))]
        internal static extern void ecdSetNeckJointMatrix(int id, float[] matrix44);

        [DllImport(import, EntryPoint = nameof(ecdSetNeckJointMatrix))]
        internal static unsafe extern void ecdSetNeckJointMatrix(int id, float* matrix44);

        #endregion


        #region Information3D

        [DllImport(import, EntryPoint = nameof(ecdSetModelMatrix))]
        internal static extern void ecdSetModelMatrix(int id, float[] matrix44);

        [DllImport(import, EntryPoint = nameof(ecdSetModelMatrix))]
        internal static unsafe extern void ecdSetModelMatrix(int id, float* matrix44);

        [DllImport(import, EntryPoint = nameof(ecdInitializeInformation3D))]
        internal static extern void ecdInitializeInformation3D(int id);

        [DllImport(import, EntryPoint = nameof(ecdUpdateInformation3D))]
        internal static extern void ecdUpdateInformation3D(int id);

        [DllImport(import, EntryPoint = nameof(ecdSetPhysicsElapsedTime))]
        internal static extern void ecdSetPhysicsElapsedTime(int id, float elapsedTime);

        /// <summary>
        /// Fills two caller-allocated float arrays for one bone; their sizes are not checked on
        /// this side.
        /// </summary>
        [DllImport(import, EntryPoint = nameof(ecdDebugGetInformation3DStates))]
        internal static extern void ecdDebugGetInformation3DStates(int id, int boneIndex, float[] initPos, float[] updatedPos);

        [DllImport(import, EntryPoint = nameof(ecdDebugGetProjectedPosition))]
        internal static extern void ecdDebugGetProjectedPosition(int id, int boneIndex, float[] pos);

        [DllImport(import, EntryPoint = nameof(ecdDebugGetProjectedInitialPosition))]
        internal static extern void ecdDebugGetProjectedInitialPosition(int id, int boneIndex, float[] pos);

        #endregion


        #endregion

#pragma warning restore IDE1006 // Naming Styles



        /// <summary>
        /// Every DllImport resolves against this library name, with the platform adding its own
        /// prefix and extension. Because EntryPoint uses nameof, renaming a C# method also changes
        /// the exported symbol that is looked up.
        /// </summary>
        private const string import = "EuclidSDKNative";



        /// <summary>
        /// Fields are laid out sequentially as four floats in declaration order, matching the value
        /// ecdGetArtmeshBounds returns. Reordering or adding fields would misread the native
        /// result.
        /// </summary>
        internal struct Rect
        {
            public float x;
            public float y;

            public float width;
            public float height;

        }



        /// <summary>
        /// UTF8Encoding created with its default constructor emits no byte-order mark and replaces
        /// invalid sequences instead of throwing.
        /// </summary>
        private static readonly Encoding _Encording = new UTF8Encoding();


        /// <summary>
        /// UTF-8 byte count plus one for the terminating zero. For example, "abc" gives 3 + 1 = 4,
        /// and "é" (two bytes in UTF-8) gives 3. A null string throws from GetByteCount.
        /// </summary>
        public static int GetNTBSCount(string str)
        {
            return _Encording.GetByteCount(str) + 1;
        }


        /// <summary>
        /// byteCount should come from GetNTBSCount for the same string. The first byteCount - 1
        /// bytes receive the encoded text and the last byte receives the zero. For "abc" with
        /// byteCount 4, bytes 0–2 are 'a','b','c' and byte 3 is 0. A smaller byteCount makes
        /// GetBytes throw because the output does not fit.
        /// </summary>
        public static unsafe void GetNTBS(string str, Byte* bytes, int byteCount)
        {

            // Pinning the string gives a stable char pointer for the pointer-based GetBytes
            // overload.
            fixed (char* pS = str)
            {
                _Encording.GetBytes(pS, str.Length, bytes, byteCount - 1);
                bytes[byteCount - 1] = 0x0;
            }

        }


        /// <summary>
        /// Decodes exactly byteCount bytes in two passes: first it counts the resulting chars, then
        /// it decodes directly into a freshly allocated string through a fixed pointer. A trailing
        /// zero byte included in byteCount becomes a '\0' char in the result, so callers must pass
        /// the length without it to avoid that.
        /// </summary>
        public static unsafe string GetString(Byte* bytes, int byteCount)
        {
            var charCount = _Encording.GetCharCount(bytes, byteCount);
            // The new string is filled in place by GetChars, so it must be a fresh instance of
            // exactly charCount chars, not a shared or interned one.
            var str = new String('\0', charCount);

            fixed (char* pS = str)
            {
                _Encording.GetChars(bytes, byteCount, pS, charCount);
            }

            return str;
        }

        /// <summary>
        /// Decodes the whole array, so any zero terminator or unused tail in the buffer ends up in
        /// the returned string as '\0' chars.
        /// </summary>
        public static string GetString(Byte[] bytes)
        {
            return _Encording.GetString(bytes);
        }
    }
}
