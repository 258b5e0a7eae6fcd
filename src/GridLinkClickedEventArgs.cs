/*
 * Event arguments for a clicked progress-grid link, carrying the link's hidden content alongside
 * the link text held by the base class.
 */
using System.Windows.Forms;

namespace Green.DbTools
{
	/// <summary>
	/// LinkClickEventArgs
	/// </summary>
	public class GridLinkClickedEventArgs : LinkClickedEventArgs
	{
		public GridLinkClickedEventArgs(string linkContent, string linkText) : base(linkText)
		{
			_linkContent = linkContent;
		}


		private string _linkContent=string.Empty;

		public string LinkContent
		{
			get { return _linkContent; }
			set { _linkContent = value; }
		}

	}

	
}
