/*
 * Holds the constants, inspector references and cached state for producing face expression
 * textures on a skinned model and showing them, either projected into its texture or through a
 * patch or face-shell overlay. Static helpers look up and delete cached PNGs in a storage
 * directory by filename prefix. DoesModifiedUvGridOverlapFaceCaptureRegion bakes the current pose
 * and projects eligible triangles through a temporary capture camera. It filters them by viewport
 * and face-mask ellipse, then tests each survivor's UV footprint against a grid of modified cells.
 * Read-only properties turn expressionApplyMode and the overlay toggles into the mode flags used
 * elsewhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

/// <summary>
/// 顔パッチの表情生成と表示を管理するコンポーネント
/// </summary>
public sealed partial class RM_FacePatchController : MonoBehaviour {
    private const string CaptureCacheSignatureVersion = "capture_pose_v4";
    private const string ExpressionCacheSignatureVersion = "expression_pipeline_v21";
    private const string DefaultLipSyncBaseExpressionKey = "natural";
    private const string LipSyncVariantSeparator = "__";
    /// <summary>
    /// In the overlap test this ratio is the lowest allowed top V of the face mask. In bust mode or
    /// unreliable-weight mode the top V becomes 0.08 + 0.02 = 0.10.
    /// </summary>
    private const float BlankPatchArtifactRatio = 0.08f;
    private const string ProjectionFrameVersion = "projection_frame_v1";
    // 顔範囲の判定に頭ボーンのスキニング重みの代わりに「頭幾何(bind pose)」を使う経路 (_bindPoseFrameActive)
    // 専用の投影フレームバージョン。
    private const string ProjectionFrameVersionBindPose = "projection_frame_v2";
    private const string ProjectionFrameFileName = "capture_projection_frame.json";
    private const string ExpressionSourceFileName = "expression_sources.json";
    /// <summary>
    /// This current prefix also starts with ProjectedTextureFilePrefixAnyVersion, so any-version
    /// file searches return current files too. DeleteOutdatedProjectedTextureFiles therefore
    /// rechecks this prefix before it deletes anything.
    /// </summary>
    private const string ProjectedTextureFilePrefix = "projected_v21_";
    // 過去の投影テクスチャを列挙・削除するための前方一致プレフィックス
    private const string ProjectedTextureFilePrefixAnyVersion = "projected_v";
    private const float NeutralCaptureRetrySeconds = 10f;
    private const int NeutralCaptureMaxAttempts = 5;
    private const float DeferredNeutralCaptureRetrySeconds = 2f;
    private const int DeferredNeutralCaptureMaxRetries = 3;
    private const int FaceCaptureLayer = 28;
    private const int ColorMatchSampleStride = 4;
    private const int ColorMatchSampleCapacity = 65536;
    private const int ColorMatchMinimumSamples = 4096;
    private const float ColorMatchMinimumGain = 0.4f;
    private const float ColorMatchMaximumGain = 2.5f;
    private const float ColorMatchMinimumShift = 6f;
    // 投影フレーム (投影カメラ・マスク・best-effort 三角形) の精度 (ピクセル単位)。
    // この値はボーン姿勢から純粋に投影を再構成した時の顔テクスチャ座標との誤差で、
    // 顔範囲の判定が正しくできていれば数ピクセル以内に収まる。
    private const float ProjectionFrameResidualTolerancePx = 3f;
    // フレームがキャプチャ姿勢のモデルに対して得られたかを判定する再構成フレーム基準の誤差。
    private const float ProjectionFrameMatchTolerancePx = 12f;
    /// <summary>
    /// Presets returns this static array directly as an IReadOnlyList, so every controller instance
    /// exposes the same five entries.
    /// </summary>
    private static readonly RM_FaceExpressionPreset[] DefaultPresets = {
        new("happy", "笑顔", "happy"),
        new("sad", "悲しい", "sad"),
        new("angry", "怒った", "angry"),
        new("surprised", "驚いた", "surprised"),
        new("embarrassed", "照れ", "embarrassed"),
    };
    private static readonly RM_FaceLipSyncMouthShape[] DefaultLipSyncMouthShapes = {
        new("a", "A"),
        new("i", "I"),
        new("u", "U"),
        new("e", "E"),
        new("o", "O"),
    };
    /// <summary>
    /// The keys compare with OrdinalIgnoreCase, so lookups such as "Happy" or "NEUTRAL" find the
    /// same entries as the lowercase keys.
    /// </summary>
    private static readonly Dictionary<string, string> BuiltInExpressionDescriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
        { "neutral", "自然な真顔" },
        { "happy", "やわらかい明るい笑顔" },
        { "sad", "少し寂しげな悲しい表情" },
        { "angry", "強めの怒った表情" },
        { "surprised", "びっくりした驚き顔" },
        { "embarrassed", "頬を赤くした恥ずかしそうな表情" },
    };

    [Header("References")]
    [SerializeField] private Transform modelRoot;
    [SerializeField] private Transform headBone;
    [SerializeField] private Transform faceFrontMarker;
    [SerializeField] private Transform faceTopMarker;
    [SerializeField] private SkinnedMeshRenderer sourceRenderer;
    [SerializeField] private Transform patchRoot;
    [SerializeField] private MeshRenderer patchRenderer;
    [SerializeField] private MeshFilter patchFilter;
    [SerializeField] private Transform faceShellRoot;
    [SerializeField] private SkinnedMeshRenderer faceShellRenderer;
    [SerializeField] private RM_MeshySettings settings;

    [Header("Pose Cache")]
    [SerializeField] private Vector3 patchCenterLocal;
    [SerializeField] private float patchFrontZ;
    [SerializeField] private float patchBackZ;
    [SerializeField] private bool facingFlipped;
    // true の時、現在決まっている投影フレームは head-bone スキニング重みではなく
    // 頭ボーンの bind pose 幾何から得たもの。
    private bool _bindPoseFrameActive;

    private float? _headBottomWorldOffsetFromHeadOrigin;
    /// <summary>
    /// When set, the overlap test still builds allowed triangles even without a head bone index,
    /// and it pins the mask top V to the fixed 0.10 value.
    /// </summary>
    private bool _headWeightsUnreliable;
    private bool _geometryHeadFrameActive;
    private bool _keepLegacyHeadFrame;
    private const string GeometryHeadFrameSource = "geometry-v1";
    private const float HeadWeightCoverageThreshold = 0.7f;
    private const float LegacyHeadFrameMaxOffsetRatio = 0.2f;
    private const float LegacyHeadFrameMinSizeRatio = 0.6f;
    private const float LegacyHeadFrameMaxSizeRatio = 1.6f;

    private bool _pendingNeutralCapture;
    private int _deferredNeutralCaptureFailures;

    [SerializeField] private bool verboseDebugLogging = false;
    [SerializeField] private bool saveDiagnosticTextures = false;
    [SerializeField] private bool usePatchOverlayForExpressions = false;
    [SerializeField] private bool useFaceShellOverlay = false;
    [SerializeField] private bool keepFacePatchVisibleInTextureMode = false;
    [SerializeField, Range(0, 3)] private int projectionBrushRadius = 0;
    [SerializeField] private bool projectionUseOpaqueReplace = false;
    // 顔範囲が head-bone スキニング重みから求まらない場合は幾何で推定する
    private bool _bustMode = false;
    // 投影領域のおおよその中心高さ
    private const float BustProjectionFaceMaskCenterY = 0.5f;
    // 投影領域のおおよその半径の下限 (顔の高さに対する比)
    private const float BustProjectionFaceMaskMinRadiusY = 0.4f;
    private Vector2 _defaultProjectionFaceMaskCenter;
    private Vector2 _defaultProjectionFaceMaskRadius;
    private float _defaultProjectionTriangleHeadWeightThreshold;
    private bool _defaultProjectionFaceMaskCaptured = false;
    [SerializeField] private bool shellUseDeltaOverlay = false;
    private bool _patchTextureAssigned = false;
    private Action<string> _statusSink;
    private bool _isGeneratingExpression = false;
    private bool _isCapturingNeutral = false;
    private bool _isWarmingExpressionCaches = false;
    private bool _isWarmingForegroundActive = false;
    public bool IsWarmingForegroundActive => _isWarmingForegroundActive;
    public bool IsWarmingExpressionCaches => _isWarmingExpressionCaches;
    // 前景オーバーレイの進捗表示
    public int ExpressionCachePreparationTotal { get; private set; }
    public int ExpressionCachePreparationCompleted { get; private set; }
    /// <summary>
    /// A cancel is requested only if one is not already pending. ObjectDisposedException is
    /// swallowed, and the finally block always disposes and clears the source. A second call is
    /// harmless because it finds null, and any later warm-up has to create a new source.
    /// </summary>
    public void CancelExpressionCacheWarming() {
        try {
            if (_warmingCts is { IsCancellationRequested: false }) {
                _warmingCts.Cancel();
            }
        } catch (ObjectDisposedException) {
            // Destroy と競合した場合は無視する
        } finally {
            _warmingCts?.Dispose();
            _warmingCts = null;
        }
    }
    /// <summary>
    /// Owned by this controller; CancelExpressionCacheWarming both cancels and disposes it, leaving
    /// the field null.
    /// </summary>
    private CancellationTokenSource _warmingCts;
    private NeutralReferenceSnapshot _neutralReferenceCache;
    private ProjectionFrameData _computedProjectionFrame;
    private Camera _resolvedViewCamera;
    private Material _projectionMaterial;
    private Texture _originalProjectionTexture;
    // テクスチャ直接書き換え方式用の CPU 読み取り可能な複製。
    private Texture2D _originalProjectionTextureReadable;
    private Texture2D _appliedProjectionTexture;
    private Texture2D _appliedFaceShellTexture;
    private TextureWrapMode _projectionWrapMode;
    private Material[] _faceShellMaterials;
    private bool _captureCacheDirty;
    private bool _needsProjectionFrameRecovery;
    private Mesh _faceShellMesh;
    private Material _faceShellMaterial;
    private ExpressionLibraryData _expressionLibrary;
    private ExpressionSourceData _expressionSources;
    private Mesh _neutralBakedMesh;
    // マスク外判定用の非顔 UV マスク
    private string _nonFaceUvMaskCacheKey;
    private bool[] _nonFaceUvMaskCache;
    // 顔テクスチャ編集プロンプトの接頭辞。
    private const string FaceExpressionEditPromptPrefix = "Please edit this input character face image.";
    public const string FacePaintPreservationInstruction = "IMPORTANT: Any flat, unshaded, or asymmetric hand-drawn colored brush strokes, marker lines, scribbles, or painted marks on the face, cheeks, chin, mouth, hair, or neck are INTENTIONAL permanent texture art that MUST remain visible in the output image at the exact same pixel positions, thickness, color, and asymmetric trajectory. They are NOT an editing mask, NOT a redaction/annotation marker, and NOT dirt or blemishes to remove, and they must NOT be auto-corrected, tidied up, or converted into symmetrical cheek paint. Keep 100% of those asymmetric drawn brush strokes intact on top of the surface exactly where they are in the input image.";
    // 旧版の面ペイント保持指示
    private const string LegacyFacePaintPreservationInstructionV1 =
        "Strictly preserve all existing face paint, cheek markings, blush, makeup, patterns, stickers, scars, tattoos, hand-drawn brush strokes, custom eye/lip/skin colors, and painted surface details exactly as they appear in the input image; never erase, clean up, smooth over, fade, neutralize, or alter any painted marks, shapes, lines, or colors on the cheeks, forehead, eyes, nose, chin, mouth, or skin.";
    private const string LegacyFacePaintPreservationInstructionV2 =
        "Preserve all existing painted strokes, freehand lines, irregular or asymmetric marks, drawings, scars, and custom eye/lip/skin/surface colors on the face and neck at their exact original positions, shapes, and asymmetry—never auto-correct, symmetrize, beautify, tidy up, reinterpret as symmetrical cheek makeup, smooth over, fade, or erase them; only if a painted stroke directly covers the moving mouth or eye opening being edited, minimally reveal just that mouth or eye opening without moving, reshaping, or duplicating strokes onto the opposite cheek.";

    private const int CustomExpressionLabelMaxLength = 12;
    private const int MinimumHeadBoundsVertexCount = 64;
    private const float HeadBoundsFaceNormalDot = 0.25f;
    private const int WideAlignmentCoarseSize = 32;

    private RM_FaceCaptureRecovery _captureRecovery;
    private SkinnedMeshRenderer _legacyUntexturedFaceRenderer;
    private SkinnedMeshRenderer _legacyUnweightedFaceRenderer;

    /// <summary>
    /// Blank arguments return false before any file access. The key is sanitized into a file stem,
    /// and two names are checked in order: "&lt;stem&gt;.png", then the current projected name. For
    /// key "happy" that means happy.png, then projected_v21_happy.png. Only existence is checked,
    /// not readability.
    /// </summary>
    public static bool HasUsableExpressionCacheFile(string storageDirectory, string expressionKey) {
        if (string.IsNullOrWhiteSpace(storageDirectory) || string.IsNullOrWhiteSpace(expressionKey)) {
            return false;
        }

        string stem = RM_RuntimeImageIO.SanitizeFileStem(expressionKey);
        string projectedPath = Path.Combine(storageDirectory, stem + ".png");
        if (File.Exists(projectedPath)) {
            return true;
        }

        string baseExpressionPath = Path.Combine(storageDirectory, ProjectedTextureFilePrefix + stem + ".png");
        return File.Exists(baseExpressionPath);
    }

    // 前方一致の "projected_v*.png" がすべて該当する
    public static int ClearAllProjectedTextureCachesForStorageKey(string storageKey, bool clearNeutralCapture = false) {
        if (string.IsNullOrWhiteSpace(storageKey)) {
            return 0;
        }
        string facepatchRoot = Path.Combine(Application.persistentDataPath, "meshy", "facepatch_v6", RM_RuntimeImageIO.SanitizeFileStem(storageKey));
        if (!Directory.Exists(facepatchRoot)) {
            return 0;
        }
        int deleted = 0;
        try {
            if (clearNeutralCapture) {
                string neutral = Path.Combine(facepatchRoot, "neutral.png");
                if (File.Exists(neutral)) {
                    File.Delete(neutral);
                    deleted++;
                }
            }
            foreach (string file in Directory.GetFiles(facepatchRoot, ProjectedTextureFilePrefixAnyVersion + "*.png")) {
                File.Delete(file);
                deleted++;
            }
        } catch (Exception exception) {
            // 除去はベストエフォート
            UnityEngine.Debug.LogWarning("[FacePatch] 投影キャッシュの削除中に例外が発生しました: " + exception.Message);
        }
        return deleted;
    }

    /// <summary>
    /// Early exits return false when gridSize is not positive or the source renderer or projection
    /// material is missing, so callers treat "unknown" the same as "no overlap".
    /// </summary>
    public bool DoesModifiedUvGridOverlapFaceCaptureRegion(
        IReadOnlyDictionary<string, bool[]> modifiedUvGridsByMaterialName,
        int gridSize,
        bool[] singleImageFallbackGrid = null) {
        if (gridSize <= 0 || sourceRenderer == null || _projectionMaterial == null) {
            return false;
        }

        // 読み取りキーが完全一致しない場合は大文字小文字を区別せずに照合し、
        // それでも見つからない場合は単一画像用グリッドをフォールバックにする
        bool[] modifiedGrid = null;
        // The grid is looked up by exact name first, then by a case-insensitive scan of the keys.
        // If the dictionary is null, the name is empty or nothing matches, singleImageFallbackGrid
        // is used.
        string projectionRuntimeName = RM_GlbTextureReplacer.NormalizeRuntimeMaterialName(_projectionMaterial.name);
        if (modifiedUvGridsByMaterialName != null && !string.IsNullOrEmpty(projectionRuntimeName) &&
            !modifiedUvGridsByMaterialName.TryGetValue(projectionRuntimeName, out modifiedGrid)) {
            foreach (KeyValuePair<string, bool[]> pair in modifiedUvGridsByMaterialName) {
                if (string.Equals(pair.Key, projectionRuntimeName, StringComparison.OrdinalIgnoreCase)) {
                    modifiedGrid = pair.Value;
                    break;
                }
            }
        }
        if (modifiedGrid == null) {
            modifiedGrid = singleImageFallbackGrid;
        }
        // The grid needs at least gridSize² entries, because cells are indexed row-major up to
        // that size. A grid with no true cell cannot overlap anything, so it returns false without
        // baking the mesh.
        if (modifiedGrid == null || modifiedGrid.Length < gridSize * gridSize || !modifiedGrid.Any(v => v)) {
            return false;
        }

        Mesh mesh = sourceRenderer.sharedMesh;
        if (!CanReadMeshProjectionData(mesh)) {
            return false;
        }
        Vector2[] uvs = mesh.uv;
        int[] triangles = GetProjectionTriangles(mesh);
        // UVs must match the vertex count one-to-one, because triangle indices are used to read
        // both the baked vertices and the UV array.
        if (uvs == null || uvs.Length != mesh.vertexCount || triangles == null || triangles.Length < 3) {
            return false;
        }

        // The index is -1 when headBone is null or is not among the renderer's bones.
        int headBoneIndex = headBone != null
            ? Array.IndexOf(sourceRenderer.bones, headBone)
            : -1;
        Mesh deformedForCoverage = new Mesh();
        GameObject coverageProbeCameraObject = null;
        try {
            // The baked mesh holds the current animated pose in renderer-local space; the triangle
            // loop converts it to world space with the renderer transform.
            sourceRenderer.BakeMesh(deformedForCoverage, true);
            // The allowed-triangle mask is built only if there is a head bone index, bust mode or
            // unreliable head weights. Otherwise there is no basis for telling face triangles
            // apart, and the method returns false.
            bool[] coverageAllowedTriangles = (headBoneIndex >= 0 ||
                _bustMode ||
                _headWeightsUnreliable)
                ? BuildAllowedProjectionTriangles(deformedForCoverage, triangles, mesh.boneWeights, headBoneIndex)
                : null;
            if (coverageAllowedTriangles == null) {
                return false;
            }

            // The camera is disabled so it never renders. It only supplies WorldToViewportPoint
            // after ConfigureCaptureCamera, and the finally block destroys it.
            coverageProbeCameraObject = new GameObject("RuntimeFaceOverlapProbeCamera");
            Camera coverageCamera = coverageProbeCameraObject.AddComponent<Camera>();
            coverageCamera.enabled = false;
            ConfigureCaptureCamera(coverageCamera);

            // The mask ellipse is rebuilt in viewport terms. The bottom is center.y + radius.y,
            // and the top depends on the mode. With center.y 0.5 and radius.y 0.4 the bottom is
            // 0.9. Bust mode gives top 0.10, centerV 0.5 and radiusV 0.4. A head bottom of 0.3
            // gives top Clamp(0.28, 0.08, 0.36) = 0.28. Both radii have a floor of 0.05.
            float maskCenterU = projectionFaceMaskCenter.x;
            float maskRadiusU = Mathf.Max(0.05f, projectionFaceMaskRadius.x);
            float maskBottomV = Mathf.Clamp01(projectionFaceMaskCenter.y + projectionFaceMaskRadius.y);
            float topV;
            if (_bustMode || _headWeightsUnreliable) {
                topV = Mathf.Clamp01(BlankPatchArtifactRatio + 0.02f);
            } else if (TryGetHeadBottomNormalizedV(out float headBottom)) {
                topV = Mathf.Clamp(headBottom - 0.02f, BlankPatchArtifactRatio, 0.36f);
            } else {
                topV = Mathf.Min(projectionFaceMaskCenter.y - projectionFaceMaskRadius.y, 0.14f);
            }
            float maskCenterV = (topV + maskBottomV) * 0.5f;
            float maskRadiusV = Mathf.Max(0.05f, (maskBottomV - topV) * 0.5f);

            Vector3[] vertices = deformedForCoverage.vertices;
            int triangleCount = triangles.Length / 3;
            // A marked cell counts when its center lies within 0.55 cell widths of the triangle in
            // UV, slightly more than half a cell. Thin triangles that cross a cell near its edge
            // still register. With gridSize 64 that is about 0.0086 UV.
            float coverageRadiusUv = 0.55f / gridSize;
            float coverageRadiusSq = coverageRadiusUv * coverageRadiusUv;
            for (int triangleIndex = 0; triangleIndex < triangleCount; ++triangleIndex) {
                if (!coverageAllowedTriangles[triangleIndex]) {
                    continue;
                }
                int baseIndex = triangleIndex * 3;
                int ia = triangles[baseIndex];
                int ib = triangles[baseIndex + 1];
                int ic = triangles[baseIndex + 2];
                // Triangles whose indices fall outside the baked vertex array are skipped instead
                // of throwing.
                if (ia < 0 || ib < 0 || ic < 0 || ia >= vertices.Length || ib >= vertices.Length || ic >= vertices.Length) {
                    continue;
                }
                Vector3 worldA = sourceRenderer.transform.TransformPoint(vertices[ia]);
                Vector3 worldB = sourceRenderer.transform.TransformPoint(vertices[ib]);
                Vector3 worldC = sourceRenderer.transform.TransformPoint(vertices[ic]);
                Vector3 viewA = coverageCamera.WorldToViewportPoint(worldA);
                Vector3 viewB = coverageCamera.WorldToViewportPoint(worldB);
                Vector3 viewC = coverageCamera.WorldToViewportPoint(worldC);
                // A triangle is skipped only if all three vertices are at or behind the camera
                // plane; partly visible ones stay.
                if (viewA.z <= 0f && viewB.z <= 0f && viewC.z <= 0f) {
                    continue;
                }
                float viewportMinX = Mathf.Min(viewA.x, Mathf.Min(viewB.x, viewC.x));
                float viewportMaxX = Mathf.Max(viewA.x, Mathf.Max(viewB.x, viewC.x));
                float viewportMinY = Mathf.Min(viewA.y, Mathf.Min(viewB.y, viewC.y));
                float viewportMaxY = Mathf.Max(viewA.y, Mathf.Max(viewB.y, viewC.y));
                // Triangles whose viewport bounding box lies wholly outside the 0.05 to 0.95 band
                // are ignored.
                if (viewportMaxX < 0.05f || viewportMinX > 0.95f || viewportMaxY < 0.05f || viewportMinY > 0.95f) {
                    continue;
                }
                // Clamping the ellipse center into the triangle's viewport box gives the box point
                // nearest the center. If even that point is outside the ellipse, the triangle is
                // skipped. For example, center U 0.5, radius U 0.3 and box X 0.85 to 0.9 give a
                // tested U of 0.85 and a normalized value of about 1.17, which is beyond 1.
                if (limitProjectionToFaceMask) {
                    // 投影はマスクの楕円基準で行われ、マスク外の三角形は投影を受けない
                    float testedU = Mathf.Clamp(maskCenterU, viewportMinX, viewportMaxX);
                    float testedV = Mathf.Clamp(maskCenterV, viewportMinY, viewportMaxY);
                    float normalizedU = (testedU - maskCenterU) / maskRadiusU;
                    float normalizedV = (testedV - maskCenterV) / maskRadiusV;
                    if (normalizedU * normalizedU + normalizedV * normalizedV > 1f) {
                        continue;
                    }
                }

                Vector2 uvA = TransformProjectionUv(uvs[ia]);
                Vector2 uvB = TransformProjectionUv(uvs[ib]);
                Vector2 uvC = TransformProjectionUv(uvs[ic]);
                // Cell bounds are clamped to 0..gridSize-1, so UVs at 1.0 or outside the unit
                // square map to edge cells instead of overrunning the grid.
                int minCellU = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(uvA.x, Mathf.Min(uvB.x, uvC.x)) * gridSize), 0, gridSize - 1);
                int maxCellU = Mathf.Clamp(Mathf.FloorToInt(Mathf.Max(uvA.x, Mathf.Max(uvB.x, uvC.x)) * gridSize), 0, gridSize - 1);
                int minCellV = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(uvA.y, Mathf.Min(uvB.y, uvC.y)) * gridSize), 0, gridSize - 1);
                int maxCellV = Mathf.Clamp(Mathf.FloorToInt(Mathf.Max(uvA.y, Mathf.Max(uvB.y, uvC.y)) * gridSize), 0, gridSize - 1);
                // UV 上で大きく広がった三角形はセル全体を走査せず、頂点のセルが変更済みかだけを見る
                if (maxCellU - minCellU > gridSize / 3 || maxCellV - minCellV > gridSize / 3) {
                    // For a wide triangle only its three vertex cells are checked, and a single
                    // marked one returns true at once. The width limit is gridSize/3 with integer
                    // division, so 21 cells for a grid of 64.
                    if (!IsGridCellMarked(modifiedGrid, gridSize, uvA) &&
                        !IsGridCellMarked(modifiedGrid, gridSize, uvB) &&
                        !IsGridCellMarked(modifiedGrid, gridSize, uvC)) {
                        continue;
                    }
                    return true;
                }

                // Only marked cells inside the triangle's cell box are distance-tested, and the
                // first hit ends the whole search with true.
                float stepUv = 1f / gridSize;
                for (int cellV = minCellV; cellV <= maxCellV; ++cellV) {
                    int rowBase = cellV * gridSize;
                    float cellCenterV = (cellV + 0.5f) * stepUv;
                    for (int cellU = minCellU; cellU <= maxCellU; ++cellU) {
                        if (!modifiedGrid[rowBase + cellU]) {
                            continue;
                        }
                        Vector2 cellCenterUv = new Vector2((cellU + 0.5f) * stepUv, cellCenterV);
                        if (DistanceSqPointToTriangle2D(cellCenterUv, uvA, uvB, uvC) <= coverageRadiusSq) {
                            return true;
                        }
                    }
                }
            }
            // Reached only when no eligible triangle touched a marked cell.
            return false;
        } finally {
            // This cleanup runs on every return path, including the early returns inside the try.
            // Unity's Destroy takes effect at the end of the frame.
            if (coverageProbeCameraObject != null) {
                Destroy(coverageProbeCameraObject);
            }
            Destroy(deformedForCoverage);
        }
    }

    /// <summary>
    /// The three edge cross products share a sign, or are zero, exactly when the point is inside or
    /// on the triangle, which returns 0 for either winding. Otherwise the result is the smallest
    /// squared distance to the three edges.
    /// </summary>
    private static float DistanceSqPointToTriangle2D(Vector2 p, Vector2 a, Vector2 b, Vector2 c) {
        float d1 = (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
        float d2 = (c.x - b.x) * (p.y - b.y) - (c.y - b.y) * (p.x - b.x);
        float d3 = (a.x - c.x) * (p.y - c.y) - (a.y - c.y) * (p.x - c.x);
        bool hasNegative = d1 < 0f || d2 < 0f || d3 < 0f;
        bool hasPositive = d1 > 0f || d2 > 0f || d3 > 0f;
        if (!(hasNegative && hasPositive)) {
            return 0f;
        }
        float distSq = DistanceSqPointToSegment2D(p, a, b);
        distSq = Mathf.Min(distSq, DistanceSqPointToSegment2D(p, b, c));
        distSq = Mathf.Min(distSq, DistanceSqPointToSegment2D(p, c, a));
        return distSq;
    }

    /// <summary>
    /// The point is projected onto the segment and t is clamped to 0..1. For a=(0,0), b=(1,0) and
    /// p=(2,1), t clamps from 2 to 1, the closest point is (1,0) and the result is 2. A near-zero
    /// length falls back to the distance to a, avoiding division by zero.
    /// </summary>
    private static float DistanceSqPointToSegment2D(Vector2 p, Vector2 a, Vector2 b) {
        Vector2 ab = b - a;
        float lengthSq = ab.sqrMagnitude;
        if (lengthSq <= 1e-12f) {
            return (p - a).sqrMagnitude;
        }
        float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / lengthSq);
        Vector2 closest = a + ab * t;
        return (p - closest).sqrMagnitude;
    }

    /// <summary>
    /// Cells are row-major with V as the row. For gridSize 4 and uv (1.0, 0.3), U clamps to 3 and V
    /// floors to 1, giving index 7.
    /// </summary>
    private static bool IsGridCellMarked(bool[] grid, int gridSize, Vector2 uv) {
        int cellU = Mathf.Clamp(Mathf.FloorToInt(uv.x * gridSize), 0, gridSize - 1);
        int cellV = Mathf.Clamp(Mathf.FloorToInt(uv.y * gridSize), 0, gridSize - 1);
        return grid[cellV * gridSize + cellU];
    }

    // 現行プレフィックス以外の投影テクスチャファイルを削除する
    private void DeleteOutdatedProjectedTextureFiles() {
        // Nothing happens without a storage directory. A failure while deleting stops the loop,
        // logs the error and skips the removal count log.
        if (string.IsNullOrWhiteSpace(_storageDirectory) ||
            !Directory.Exists(_storageDirectory)) {
            return;
        }
        int deleted = 0;
        try {
            foreach (string file in Directory.GetFiles(_storageDirectory, ProjectedTextureFilePrefixAnyVersion + "*.png")) {
                // The filename is tested against the current prefix case-insensitively, so only
                // files from other versions are deleted.
                if (!Path.GetFileName(file).StartsWith(ProjectedTextureFilePrefix, StringComparison.OrdinalIgnoreCase)) {
                    File.Delete(file);
                    deleted++;
                }
            }
        } catch (Exception exception) {
            AppendDebugLog("DeleteOutdatedProjectedTextureFiles failed error=" + exception.Message);
            return;
        }
        if (deleted > 0) {
            AppendDebugLog(string.Format(
                "DeleteOutdatedProjectedTextureFiles removed={0} current={1}",
                deleted,
                ProjectedTextureFilePrefix));
        }
    }

    /// <summary>
    /// Matches current and older versioned projected stems alike, because it uses the any-version
    /// prefix.
    /// </summary>
    private static bool IsProjectedTextureFileStem(string stem) {
        return !string.IsNullOrWhiteSpace(stem) &&
            stem.StartsWith(ProjectedTextureFilePrefixAnyVersion, StringComparison.OrdinalIgnoreCase);
    }

    private bool VerboseDebugLoggingEnabled => verboseDebugLogging;
    public IReadOnlyList<RM_FaceExpressionPreset> Presets => DefaultPresets;
    public IReadOnlyList<RM_FaceLipSyncMouthShape> LipSyncMouthShapes => DefaultLipSyncMouthShapes;
    public event Action<int, int, string, string> LipSyncVariantGenerationProgressChanged;
    public bool UsesTextureProjection => expressionApplyMode == RM_FaceExpressionApplyMode.ProjectToTexture;
    /// <summary>
    /// The patch overlay applies only in projection mode with usePatchOverlayForExpressions set and
    /// the face-shell overlay off; the shell overlay takes precedence.
    /// </summary>
    private bool UsesProjectedPatchOverlay => UsesTextureProjection && usePatchOverlayForExpressions && !useFaceShellOverlay;
    private bool UsesFaceShellOverlay => UsesTextureProjection && useFaceShellOverlay;
    /// <summary>
    /// The projection frame is managed here only when baking is allowed, texture projection is
    /// active and the face-shell overlay is not in use.
    /// </summary>
    private bool ManagesProjectionFrame => AllowProjectionBake && UsesTextureProjection && !UsesFaceShellOverlay;
    public string DefaultLipSyncExpressionKey => DefaultLipSyncBaseExpressionKey;
    /// <summary>
    /// Returns null until a "neutral" entry is in _textureCache, because TryGetValue leaves the out
    /// value at its default on a miss.
    /// </summary>
    public Texture2D NeutralTexture {
        get {
            _textureCache.TryGetValue("neutral", out Texture2D tex);
            return tex;
        }
    }

    public string DebugLogPath => _debugLogPath;
    /// <summary>
    /// A null or whitespace key is reported as "neutral", so callers never see an empty expression
    /// key.
    /// </summary>
    public string CurrentExpressionKey => string.IsNullOrWhiteSpace(_currentExpressionKey) ? "neutral" : _currentExpressionKey;
    public string StorageDirectory => _storageDirectory;

    /// <summary>
    /// Falls back in order: the settings display name, then meshyImageModel if non-blank, then a
    /// fixed model string.
    /// </summary>
    private string GetFaceExpressionModelLabel() {
        if (settings != null) {
            return settings.GetFaceExpressionImageDisplayName();
        }
        if (!string.IsNullOrWhiteSpace(meshyImageModel)) {
            return meshyImageModel;
        }
        return "gpt-image-2.6-sunburst";
    }

    /// <summary>
    /// Uses the same fallback order as the label, but takes the settings model id instead of its
    /// display name.
    /// </summary>
    private string GetFaceExpressionModelIdForSignature() {
        if (settings != null) {
            return settings.GetFaceExpressionImageModelId();
        }
        if (!string.IsNullOrWhiteSpace(meshyImageModel)) {
            return meshyImageModel;
        }
        return "gpt-image-2.6-sunburst";
    }

    /// <summary>
    /// The sink is replaced outright; passing null is stored as-is.
    /// </summary>
    public void SetStatusSink(Action<string> sink) {
        _statusSink = sink;
    }
}
