using System;

namespace LFSRecord2.Model
{
    /// <summary>
    /// How a key frame's value is interpolated towards (In) and away from (Out) the key. Written to project files as a byte.
    /// </summary>
    public enum KeyFrameInterpolationTypes : byte
    {
        /// <summary>
        /// These byte values are stored in project files. Changing one misreads existing projects.
        /// </summary>
        Linear = 0,
        Bezier = 1,
        AddElapsed = 2
    }

    /// <summary>
    /// Option flags of a key frame. Written to project files as a byte.
    /// </summary>
    [Flags]
    public enum CustomKeyFrameOptions : byte
    {
        /// <summary>
        /// Flags combine with |, so every option must be a distinct power of two; the next free
        /// value is 4.
        /// </summary>
        None = 0,
        Hold = 1,
        AutoBezier = 2
    }

    /// <summary>
    /// The value type of a key frame.
    /// </summary>
    public enum CustomKeyFrameTypes
    {
        Point3D,
        Double,
        String,
        RDIdent
    }

    /// <summary>
    /// The image of a key frame on the timeline. Each image is followed by its selected (S) variant.
    /// </summary>
    public enum KeyImageTypes
    {
        /// <summary>
        /// Each selected variant sits right after its normal image. Inserting an entry shifts every
        /// later value.
        /// </summary>
        KFNormal,
        KFNormalS,
        KFEaseIn,
        KFEaseInS,
        KFEaseOut,
        KFEaseOutS,
        KFEaseInOut,
        KFEaseInOutS,
        KFCannotEase,
        KFCannotEaseS,
        KFHold,
        KFHoldS,
        KFEaseInHold,
        KFEaseInHoldS
    }

    /// <summary>
    /// The key frame settings a user can pick from a key frame's context menu.
    /// </summary>
    public enum KeyFramePropertyTypes
    {
        NoEase,
        EaseIn,
        EaseOut,
        EaseInOut,
        InterpolationLinearLinear,
        InterpolationLinearBezier,
        InterpolationBezierLinear,
        InterpolationBezierBezier,
        AutoBezier,
        Hold,
        InterpolationLinear,
        InterpolationAddElapsed
    }

    /// <summary>
    /// The type of a layer. Written to project files as a byte.
    /// </summary>
    public enum CompLayerTypes : byte
    {
        /// <summary>
        /// Stored as a byte in project files, so existing values must stay fixed and new types take
        /// the next number.
        /// </summary>
        LookCamera = 0,
        FreeCamera = 1,
        Null = 2,
        ReplayControl = 3,
        ReplayData = 4,
        Audio = 5
    }

    /// <summary>
    /// Which current values of a layer have been updated, so that its views know what to redraw.
    /// </summary>
    [Flags]
    public enum CompLayerPropertyUpdateTypes
    {
        /// <summary>
        /// Powers of two so several updates can be combined into one value.
        /// </summary>
        None = 0,
        Position = 1,
        Rotation = 2,
        Scale = 4,
        /// <summary>
        /// All is 1 | 2 | 4 = 7.
        /// </summary>
        All = Position | Rotation | Scale
    }

    /// <summary>
    /// The value type of a layer property. Written to project files as a byte (see ProjectStorageV3).
    /// </summary>
    public enum LayerPropertyValueTypes : byte
    {
        /// <summary>
        /// Same order and values as CustomKeyFrameTypes (0 to 3); keep both in step.
        /// </summary>
        Point3D = 0,
        Double = 1,
        String = 2,
        RDIdent = 3
    }

    /// <summary>
    /// What the value of a layer property stands for; it decides how the value is shown.
    /// </summary>
    public enum LayerPropertyValueMeaning
    {
        Generic,
        Degrees,
        Percent,
        Metres,
        Timestamp
    }

    /// <summary>
    /// The kind of camera.
    /// </summary>
    public enum CameraTypes
    {
        NoCamera,
        LookCamera,
        FreeCamera
    }
}
