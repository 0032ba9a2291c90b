/*
 * Captures the model's neutral face into a texture, keeps it in a case-insensitive cache under
 * "neutral", and applies it in the way the current apply mode requires. When a fresh neutral is
 * forced, expression textures built against the old neutral are dropped from memory, and projected
 * caches can be discarded too. CaptureNeutralAndApplyAsync chooses between a single capture and a
 * deadline-bounded retry loop, then routes the result through projection restore, face shell
 * hiding, texture application and visibility updates. CaptureNeutralWithRetryAsync runs a similar
 * bounded loop but only returns the texture and clears the pending-capture state. Nested types and
 * serialized fields carry the data and tuning used by capture, alignment, projection and patch
 * rendering.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Object = UnityEngine.Object;

public sealed partial class RM_FacePatchController : MonoBehaviour
{
    /// <summary>
    /// Meant for a using block: the constructor picks the mesh to read, and Dispose destroys it
    /// only when this scope created it.
    /// </summary>
    private readonly struct RM_TempBakedMeshScope : IDisposable
    {
        private readonly Mesh _mesh;
        // True while _mesh is the copy made here, also when the bake left it empty.
        private readonly bool _ownsMesh;

        /// <summary>
        /// A null renderer leaves Mesh null and UsedBakedMesh false. All members are assigned up
        /// front so every early return leaves the struct fully initialised.
        /// </summary>
        public RM_TempBakedMeshScope(SkinnedMeshRenderer renderer)
        {
            UsedBakedMesh = false;
            _mesh = null;
            _ownsMesh = false;
            if (renderer == null) return;
            try
            {
                _mesh = new Mesh { name = "RuntimeFacePatch_Baked" };
                _ownsMesh = true;
                // The second argument asks Unity to apply the renderer's scale while baking the
                // current pose into the copy.
                renderer.BakeMesh(_mesh, true);
                // A bake that yields no vertices counts as unused; Dispose still destroys the copy.
                UsedBakedMesh = _mesh.vertexCount > 0;
            }
            catch
            {
                // This falls back to the renderer's shared asset, which must never be destroyed,
                // so UsedBakedMesh is forced to false. A copy made before the failure is
                // destroyed first.
                if (_ownsMesh) Object.Destroy(_mesh);
                _mesh = renderer.sharedMesh;   // fallback: direct (possibly skinned) read
                _ownsMesh = false;
                UsedBakedMesh = false;
            }
        }

        /// <summary>
        /// Can be null when the renderer was null. When UsedBakedMesh is false it may be the
        /// renderer's own shared mesh, which callers must not modify or destroy.
        /// </summary>
        public Mesh Mesh => _mesh;
        public bool UsedBakedMesh { get; }

        public void Dispose()
        {
            // Only destroys the mesh this scope created. Destroying the shared mesh would break the
            // renderer itself.
            if (_mesh != null && _ownsMesh) Object.Destroy(_mesh);
        }
    }

    /// <summary>
    /// Holds the outcome of resolving an expression. Without an explicit source,
    /// sourceExpressionKey stays "neutral".
    /// </summary>
    private sealed class ResolvedExpressionRequest
    {
        public RM_FaceExpressionEntry entry;
        public string sourceExpressionKey = "neutral";
        public string lipSyncBaseExpressionKey;
        public string mouthShapeKey;
    }

    /// <summary>
    /// Groups the neutral image with arrays derived from it at two smaller scales. No logic here
    /// fills or checks these arrays, so keeping their lengths consistent is up to the code that
    /// builds the snapshot.
    /// </summary>
    private sealed class NeutralReferenceSnapshot
    {
        public Texture2D SourceTexture;
        public Color32[] Pixels;
        public int Width;
        public int Height;
        public float AlphaThreshold;
        public bool[] ContentMask;
        public bool HasContentBounds;
        public Rect ContentBounds;
        public int PreviewSize;
        public float[] PreviewLum;
        public bool[] PreviewMask;
        public int[] ValidPreviewX;
        public int[] ValidPreviewY;
        public float[] ValidPreviewLum;
        public float[] CoarseLum;
        public bool[] CoarseMask;
        public int[] ValidCoarseX;
        public int[] ValidCoarseY;
        public float[] ValidCoarseLum;
    }

    private sealed class ExpressionProcessResult
    {
        public Color32[] Pixels;
        public bool Modified;
        public List<string> DebugLogs;
        public Color32[] AlignedDiagnosticPixels;
    }

    /// <summary>
    /// Serializable so Unity's serializer can read and write its public fields. The lists start
    /// empty, so a freshly constructed instance never has null lists.
    /// </summary>
    [Serializable]
    private sealed class ExpressionLibraryData
    {
        public List<string> deletedExpressionKeys = new List<string>();
        public List<string> disabledExpressionKeys = new List<string>();
        public List<RM_FaceExpressionEntry> customExpressions = new List<RM_FaceExpressionEntry>();
    }

    [Serializable]
    private sealed class ExpressionSourceRecord
    {
        public string expressionKey;
        public string aituberId;
        public string jobId;
        public string importedAtIso;
    }

    [Serializable]
    private sealed class ExpressionSourceData
    {
        public List<ExpressionSourceRecord> records = new List<ExpressionSourceRecord>();
    }

    /// <summary>
    /// Carries the same patch values as the serialized fields below (forward, up, size, capture
    /// resolution) along with depth bounds and a source string.
    /// </summary>
    [Serializable]
    private sealed class ProjectionFrameData
    {
        public string version;
        public int captureResolution;
        public bool facingFlipped;
        public Vector3 patchCenterLocal;
        public Vector3 patchForwardLocal;
        public Vector3 patchUpLocal;
        public Vector2 patchSize;
        public float patchFrontZ;
        public float patchBackZ;
        public bool bindPoseFrame;
        public string source;
    }

    [SerializeField] private Vector3 patchForwardLocal = Vector3.forward;
    [SerializeField] private Vector3 patchUpLocal = Vector3.up;
    [SerializeField] private Vector2 patchSize = new(0.18f, 0.22f);
    private float _headWeightCoverage = -1f;
    private string _headFrameDecision = string.Empty;
    /// <summary>
    /// Stays identity until some other code assigns it.
    /// </summary>
    private Matrix4x4 _meshToHeadLocal = Matrix4x4.identity;

    [Header("Capture")]
    [SerializeField] private int captureResolution = 1024;
    [SerializeField] private string meshyImageModel = "gpt-image-2.6-sunburst";
    [SerializeField] private bool flattenNeutralOnWhiteForImageToImage = true;

    [Header("Application")]
    [SerializeField] private RM_FaceExpressionApplyMode expressionApplyMode = RM_FaceExpressionApplyMode.ProjectToTexture;
    [SerializeField] private bool warmCachedExpressionTexturesOnInitialize = true;
    [SerializeField] private bool alignExpressionToNeutral = true;
    [SerializeField] private bool matchExpressionColorToNeutral = true;
    /// <summary>
    /// Range only limits the inspector slider; values set from code are not clamped by it.
    /// </summary>
    [SerializeField, Range(0f, 0.5f)] private float expressionDiffThreshold = 0.075f;
    [SerializeField, Range(0f, 0.5f)] private float projectionAlphaThreshold = 0.03f;
    [SerializeField, Range(0, 8)] private int projectionSeamPaddingRadius = 4;
    [SerializeField] private bool limitProjectionToFaceMask = true;
    [SerializeField] private Vector2 projectionFaceMaskCenter = new(0.5f, 0.58f);
    [SerializeField] private Vector2 projectionFaceMaskRadius = new(0.24f, 0.26f);
    [SerializeField, Range(0f, 1f)] private float projectionTriangleHeadWeightThreshold = 0.35f;
    [SerializeField, Range(1, 4)] private int projectionMaxSurfaceHits = 3;
    [SerializeField, Range(0.001f, 0.15f)] private float projectionSurfaceDepthWindow = 0.05f;
    [SerializeField, Range(0f, 1f)] private float projectionFaceRegionWidthScale = 0.42f;
    [SerializeField, Range(0f, 1f)] private float projectionFaceRegionHeightUpScale = 0.46f;
    [SerializeField, Range(0f, 1f)] private float projectionFaceRegionHeightDownScale = 0.34f;
    [SerializeField, Range(0f, 1f)] private float projectionFaceRegionFrontScale = 0.52f;
    [SerializeField, Range(0f, 1f)] private float projectionFaceRegionBackScale = 0.18f;
    [SerializeField, Range(-1f, 1f)] private float projectionFaceNormalDotThreshold = 0.18f;
    [SerializeField, Range(32f, 128f)] private int alignmentPreviewResolution = 96;
    [SerializeField, Range(0.01f, 0.08f)] private float alignmentScaleSearchRange = 0.035f;
    [SerializeField, Range(8f, 128f)] private int alignmentTranslationSearchPx = 64;
    [SerializeField, Range(0.6f, 1f)] private float sourceHeadVerticalFraction = 0.82f;
    [SerializeField, Range(0.4f, 1f)] private float sourceHeadBottomWidthFraction = 0.74f;
    [SerializeField, Range(0.4f, 1f)] private float shellRegionWidthScale = 0.48f;
    [SerializeField, Range(0.2f, 1.2f)] private float shellRegionHeightDownScale = 0.48f;
    [SerializeField, Range(0.4f, 1.6f)] private float shellRegionHeightUpScale = 0.72f;
    [SerializeField, Range(0.8f, 2f)] private float shellRegionScreenMaskScale = 0.92f;
    [SerializeField] private bool shellUseCoreFaceMask = true;
    [SerializeField] private Vector2 shellSourceMaskCenter = new(0.5f, 0.47f);
    [SerializeField] private Vector2 shellSourceMaskRadius = new(0.19f, 0.18f);
    [SerializeField, Range(0f, 0.01f)] private float faceDecalNormalOffset = 0.0006f;
    [SerializeField, Range(-1f, 1f)] private float faceDecalNormalDotCutoff = 0.12f;
    [SerializeField, Range(0.5f, 1.2f)] private float shellUvScaleX = 1f;
    [SerializeField, Range(0.5f, 1.2f)] private float shellUvScaleY = 1f;
    [SerializeField] private Vector2 shellUvCenter = new(0.5f, 0.5f);
    [SerializeField, Range(0, 24)] private int shellDeltaDilateRadius = 6;
    [SerializeField, Range(0f, 0.03f)] private float faceShellForwardOffset = 0.004f;
    [SerializeField, Range(0f, 1f)] private float shellRegionFrontDepthScale = 0.36f;
    [SerializeField, Range(0f, 1f)] private float shellRegionBackDepthScale = 0.22f;
    [SerializeField, Range(0.05f, 0.95f)] private float shellSurfaceDepthPercentile = 0.55f;
    [SerializeField, Range(0f, 0.05f)] private float shellSurfaceDepthTolerance = 0.008f;

    [Header("Patch Rendering")]
    [SerializeField] private bool keyBlackWithNeutralAlpha = true;
    [SerializeField] private bool enableViewAdaptivePose = true;
    [SerializeField] private bool flipPatchTextureX = true;
    [SerializeField] private bool flipPatchTextureY = true;
    [SerializeField, Range(0f, 0.12f)] private float adaptiveLateralOffsetMax = 0.03f;
    [SerializeField, Range(0f, 1f)] private float adaptiveLateralBlend = 0.75f;
    [SerializeField, Range(0f, 1f)] private float hideBeyondSideDot = 0.08f;
    [SerializeField, Range(0f, 0.05f)] private float faceShellNormalOffset = 0.0015f;

    /// <summary>
    /// Both caches compare keys ignoring case, so "Neutral" and "neutral" share one entry. The
    /// key-filtering loop in DropProcessedExpressionTexturesForNeutralRefresh uses the same
    /// comparison.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _textureCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Texture2D> _projectedTextureCache = new(StringComparer.OrdinalIgnoreCase);
    private string _storageDirectory = string.Empty;
    private string _debugLogPath = string.Empty;
    /// <summary>
    /// Reset to "neutral" after every successful neutral capture.
    /// </summary>
    private string _currentExpressionKey = "neutral";

    public string SourceAituberId { get; private set; } = string.Empty;

    public bool AllowProjectionBake { get; set; } = true;

    public string StorageKey { get; private set; } = string.Empty;
    private string _lastNonNeutralExpressionKey = string.Empty;

    private int _projectionMaterialIndex = -1;
    private Vector2 _projectionUvScale = Vector2.one;
    private Vector2 _projectionUvOffset = Vector2.zero;
    private bool _faceShellDirty = true;
    /// <summary>
    /// Case-insensitive, like the texture caches.
    /// </summary>
    private readonly HashSet<string> _cloudExpressionKeys = new(StringComparer.OrdinalIgnoreCase);

    private bool _validateExistingCache = true;

    /// <summary>
    /// Returns true only when a neutral texture was captured and applied. Cancellation during the
    /// retry wait returns false without a warning, and a null capture logs a warning and returns
    /// false.
    /// </summary>
    public async UniTask<bool> CaptureNeutralAndApplyAsync(bool forceRecapture, bool preserveExistingProjectedCaches, CancellationToken ct)
    {
        // A forced recapture first evicts the cached neutral and clears the pending flag. Unless
        // projected caches are preserved, it also drops derived expression textures before any
        // await.
        if (forceRecapture)
        {
            RemoveCachedTexture("neutral", true);
            _pendingNeutralCapture = false;
            if (!preserveExistingProjectedCaches)
            {
                DropProcessedExpressionTexturesForNeutralRefresh();
                DiscardProjectedTextureCaches("neutral-force-recapture");
            }
        }

        Texture2D captured = null;
        if (forceRecapture)
        {
            // Attempts count only when CanRenderNeutralCapture passes. The loop ends on the first
            // non-null capture, after five attempts, or at the deadline. Example: if the face
            // renderer stays disabled the whole time, no attempt is made, the loop exits at the
            // deadline, and the method returns false.
            var deadline = Time.realtimeSinceStartup + NeutralCaptureRetrySeconds;
            var attempts = 0;
            while (true)
            {
                if (CanRenderNeutralCapture())
                {
                    attempts++;
                    captured = await CaptureNeutralTextureAsync(ct);
                    if (captured != null || attempts >= 5) break;
                }

                if (Time.realtimeSinceStartup >= deadline) break;
                if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.Update, ct)) return false;
            }

            // The drop runs again after the awaited loop, because caches could have been filled
            // against the old neutral while it was yielding.
            if (captured != null && !preserveExistingProjectedCaches)
            {
                DropProcessedExpressionTexturesForNeutralRefresh();
                DiscardProjectedTextureCaches("neutral-force-recaptured");
            }
        }
        else
        {
            // The non-forced path makes a single attempt and does not check
            // CanRenderNeutralCapture first.
            captured = await CaptureNeutralTextureAsync(ct);
        }

        if (captured == null)
        {
            Debug.LogWarning("[FacePatch] CaptureNeutralAndApplyAsync failed: captured texture is null. debugLog=" + _debugLogPath);
            return false;
        }

        // Overwrites any earlier neutral entry.
        _textureCache["neutral"] = captured;
        // In projected-overlay mode the projection texture is restored, the face shell hidden, and
        // the capture put on the patch. Texture projection only restores the original texture and
        // never applies the capture. Any other mode just applies the capture.
        if (UsesProjectedPatchOverlay)
        {
            RestoreOriginalProjectionTexture();
            SetFaceShellVisible(false);
            ApplyTexture(captured);
            UpdatePatchVisibility();
        }
        else if (UsesTextureProjection)
        {
            RestoreOriginalProjectionTexture();
            UpdatePatchVisibility();
        }
        else
        {
            ApplyTexture(captured);
        }

        _currentExpressionKey = "neutral";
        Debug.Log(string.Format("[FacePatch] Neutral captured and applied (forceRecapture={0}). renderer={1} projectionMaterial={2} debugLog={3}", new object[]
        {
            forceRecapture,
            DescribeRenderer(sourceRenderer),
            _projectionMaterial != null ? _projectionMaterial.name : "<null>",
            _debugLogPath
        }));
        return true;
    }

    /// <summary>
    /// A capture needs the patch objects, the model and a face renderer that is drawn.
    /// </summary>
    private bool CanRenderNeutralCapture()
    {
        // A captureResolution of zero or less blocks capture, just as a missing, disabled or
        // inactive renderer does.
        return patchRenderer != null
            && modelRoot != null
            && sourceRenderer != null
            && sourceRenderer.enabled
            && sourceRenderer.gameObject.activeInHierarchy
            && captureResolution > 0;
    }

    /// <summary>
    /// Expression images were aligned, colour-matched and masked against the old neutral, so their
    /// in-memory copies are dropped. The files stay and are processed again against the new neutral
    /// when they are next loaded.
    /// </summary>
    private void DropProcessedExpressionTexturesForNeutralRefresh()
    {
        // The keys are copied into a list first because removing entries from a Dictionary while
        // enumerating its Keys throws InvalidOperationException.
        foreach (string key in new List<string>(_textureCache.Keys))
        {
            if (!string.Equals(key, "neutral", StringComparison.OrdinalIgnoreCase))
            {
                RemoveCachedTexture(key, false);
            }
        }
        // Cleared so the neutral reference is rebuilt from the new neutral instead of the old one.
        _neutralReferenceCache = null;
    }

    /// <summary>
    /// Like the forced path of CaptureNeutralAndApplyAsync, bounded by retrySeconds and
    /// NeutralCaptureMaxAttempts, and without applying the result. Null means no capture in time or
    /// a cancellation.
    /// </summary>
    private async UniTask<Texture2D> CaptureNeutralWithRetryAsync(CancellationToken ct, float retrySeconds)
    {
        // Unlike the forced path, the attempt limit is the loop condition, so it applies even if
        // the deadline has not passed. If capture can never render, the deadline alone ends the
        // loop.
        var deadline = Time.realtimeSinceStartup + retrySeconds;
        var attempts = 0;
        while (attempts < NeutralCaptureMaxAttempts)
        {
            if (CanRenderNeutralCapture())
            {
                attempts++;
                Texture2D captured = await CaptureNeutralTextureAsync(ct);
                // Only a success clears _pendingNeutralCapture and resets
                // _deferredNeutralCaptureFailures. A timeout or cancellation leaves both as they
                // were.
                if (captured != null)
                {
                    _pendingNeutralCapture = false;
                    _deferredNeutralCaptureFailures = 0;
                    return captured;
                }
            }

            // With retrySeconds of 0 the deadline has already passed after the first pass, so at
            // most one attempt is made.
            if (Time.realtimeSinceStartup >= deadline) break;
            // Cancellation breaks out and returns null instead of throwing, so callers cannot tell
            // it apart from a timeout.
            if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.Update, ct)) break;
        }
        return null;
    }
}
