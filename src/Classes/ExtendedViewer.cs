/*
 * Adapts any object to IScriptViewer by calling its View and ViewText methods by name through
 * reflection, so the object needs public methods with those names and matching parameters.
 */
namespace Green.DbTools.Classes
{
	//ExtendedViewer
	internal class ExtendedViewer : IScriptViewer
	{
		private object _viewer=null;

		#region IScriptViewer Members

		public void View(string file, bool asReadOnly)
		{
			// A missing method raises MissingMethodException, and an exception inside the target
			// arrives wrapped in TargetInvocationException.
			_viewer.GetType().InvokeMember("View", 
				System.Reflection.BindingFlags.InvokeMethod, 
				null, _viewer, new object[] { file, asReadOnly });
		}

		public void ViewText(string text, string title)
		{
			_viewer.GetType().InvokeMember("ViewText", 
				System.Reflection.BindingFlags.InvokeMethod, 
				null, _viewer, new object[] { text, title });
		}

	

		#endregion

		public ExtendedViewer(object viewer ) 
		{
			_viewer = viewer;
		}
	}

}
