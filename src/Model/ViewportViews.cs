namespace LFSRecord2.Model
{
    /// <summary>
    /// The views the viewport can show: the six 2D views of the track and the 3D view through the active camera
    /// </summary>
    public enum ViewportViews
    {
        Top,
        Bottom,
        Front,
        Back,
        Left,
        Right,
        ThreeD
    }
}
