/*
 * Names each kind of undoable user action, and each action's constructor stores its kind in
 * Action. Members take the values 0 to 20 in declaration order, so inserting a member renumbers
 * all the members after it.
 */
namespace LFSRecord2.Model.UserActions
{
    /// <summary>
    /// The kinds of user action that can be undone
    /// </summary>
    public enum UserActionTypes
    {
        AddLayer,
        DeleteLayer,
        DeleteAudioLayer,
        LayerNameChanged,
        LayerParentChanged,
        AddKeyFrame,
        DeleteKeyFrame,
        MoveKeyFrame,
        KeyFrameBezierChanged,
        KeyFrameDoubleValueChanged,
        KeyFramePoint3DValueChanged,
        KeyFrameStringValueChanged,
        KeyFrameRDIdentChanged,
        KeyFrameEaseChanged,
        KeyFrameInterpolationChanged,
        KeyFrameOptionChanged,
        PropertyIsAnimatedChanged,
        PropertyBindingChanged,
        PropertyBindingIgnoreParentingChanged,
        AddAudioRegion,
        MoveAudioRegion
    }
}
