/*
 * Extension methods that set a Material's blend factors and its main texture. SetBlendMode turns a
 * MaterialManager.BlendMode into four Unity BlendMode factors and writes them as integer
 * properties, with separate values for color and alpha. Both methods return the same material so
 * calls can be chained, except that SetBlendMode returns null for an unrecognized mode.
 */
using live2d.Euclid.SDKUnity;
using UnityEngine;
using UnityEngine.Rendering;

namespace live2d.Euclid.SDKUnity.Native.Extentions
{
    internal static class Blending
    {
        /// <summary>
        /// Each factor is stored as an int under its own property name, so the color and alpha
        /// channels can use different factors.
        /// </summary>
        private static void _setBlendMode(Material mat, BlendMode sC, BlendMode dC, BlendMode sA, BlendMode dA)
        {
            mat.SetInt("_BlendSrcColor", (int)sC);
            mat.SetInt("_BlendDstColor", (int)dC);
            mat.SetInt("_BlendSrcAlpha", (int)sA);
            mat.SetInt("_BlendDstAlpha", (int)dA);
        }
        /// <summary>
        /// Gives color and alpha the same source and destination factors.
        /// </summary>
        private static void _setBlendMode(Material mat, BlendMode src, BlendMode dst)
        {
            _setBlendMode(mat, src, dst, src, dst);
        }


        /// <summary>
        /// None leaves the existing blend properties untouched and still returns mat. An unknown
        /// value logs an error and returns null, so a chained call on the result would fail.
        /// </summary>
        public static Material SetBlendMode(this Material mat, MaterialManager.BlendMode blend)
        {
            switch (blend)
            {
                case MaterialManager.BlendMode.None:
                    {
                        break;
                    }
                case MaterialManager.BlendMode.Normal:
                    {
                        // Premultiplied "over" for color (src + dst * (1 - srcAlpha)), while alpha
                        // uses the straight SrcAlpha / OneMinusSrcAlpha pair.
                        _setBlendMode(mat, BlendMode.One, BlendMode.OneMinusSrcAlpha, BlendMode.SrcAlpha, BlendMode.OneMinusSrcAlpha);
                        break;
                    }
                case MaterialManager.BlendMode.Screen:
                    {
                        // One and OneMinusSrcColor give src + dst - src * dst on premultiplied colors.
                        _setBlendMode(mat, BlendMode.One, BlendMode.OneMinusSrcColor, BlendMode.SrcAlpha, BlendMode.OneMinusSrcAlpha);
                        break;
                    }

                case MaterialManager.BlendMode.Multiply:
                    {
                        // Color becomes src * dst + dst * (1 - srcAlpha), so where source alpha is
                        // zero the destination shows through unchanged.
                        _setBlendMode(mat, BlendMode.DstColor, BlendMode.OneMinusSrcAlpha, BlendMode.SrcAlpha, BlendMode.OneMinusSrcAlpha);
                        break;
                    }
                case MaterialManager.BlendMode.Add:
                    {
#pragma warning disable CS0618 // 型またはメンバーが旧型式です
                        // Color sums source and destination; alpha factors Zero and One keep the
                        // destination alpha as it was.
                        _setBlendMode(mat, BlendMode.One, BlendMode.One, BlendMode.Zero, BlendMode.One);
#pragma warning restore CS0618 // 型またはメンバーが旧型式です
                        break;
                    }
                default:
                    {
                        UnityEngine.Debug.LogErrorFormat
                        (
                            "[Live2D Euclid] -- INTERNAL ERROR -- Unknown blending mode ({0}) supplied.", blend
                        );
                        // Returning null instead of mat is the only failure signal besides the
                        // log.
                        return null;
                    }
            }

            return mat;
        }
    }



    internal static class Texture
    {
        public static Material SetMainTexture(this Material mat, Texture2D tex)
        {
            mat.mainTexture = tex;
            return mat;
        }
    }
}
