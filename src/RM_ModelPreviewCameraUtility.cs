/*
 * Formats one camera's pipeline, projection, clip range, culling mask and render target into a
 * single diagnostic line.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// モデルを撮影するカメラの設定を調査用の文字列にする。
/// </summary>
public static class RM_ModelPreviewCameraUtility
{
    /// <summary>
    /// どの描画パイプラインで、どの範囲を、どこへ描くカメラかを 1 行で返す。
    /// </summary>
    public static string DescribeRenderer(Camera camera)
    {
        if (camera == null)
        {
            return "<null>";
        }

        // A null pipeline asset means the built-in renderer, reported as "<built-in>".
        RenderPipelineAsset pipeline = GraphicsSettings.currentRenderPipeline;
        RenderTexture target = camera.targetTexture;
        // Floats print with four decimals in the current culture. cullingMask prints as its raw
        // integer, and a target prints as width x height, for example 512x512.
        return string.Format(
            "camera={0} pipeline={1} orthographic={2} orthoSize={3:F4} near={4:F4} far={5:F4} cullingMask={6} target={7}",
            camera.name,
            pipeline != null ? pipeline.GetType().Name : "<built-in>",
            camera.orthographic,
            camera.orthographicSize,
            camera.nearClipPlane,
            camera.farClipPlane,
            camera.cullingMask,
            target != null ? target.width + "x" + target.height : "<screen>");
    }
}
