namespace LFSRecord2.Structures
{
	// Quick and dirty XYZ class required for export data grid so that it can update the values when a key changes. We have to use a class as we can't use properties of our keyframes directly
	public class EditPoint3DDataTemplate {
		/// <summary>
		/// One settable double per axis for the export data grid.
		/// </summary>
		public double xValue { get; set; }
		public double yValue { get; set; }
		public double zValue { get; set; }
	}
}
