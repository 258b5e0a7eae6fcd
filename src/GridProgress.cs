/*
 * Drives a three-column DataGridView (status image, step text, link) as a step list that a worker
 * thread can update. Each public call marshals to the UI thread with Invoke onto a private Ex
 * method, and is skipped while the grid or picture box has no handle. A separate PictureBox is
 * moved over the image cell of the newest row to mark the running step, then hidden when an End
 * method closes the list. Link titles and contents are kept per row index and only written into
 * the grid by ApplyLinks; clicking one raises LinkClicked.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;

namespace Green.DbTools
{
	public class GridProgress : AbstractProgress
	{
		/// <summary>
		/// Row height taken once from the grid's row template; used to place the progress picture.
		/// </summary>
		int _rowHeight;
		DataGridView _grid = null;

		Image _doneImage = null;
		Image _emptyImage = null;
		Image _errorImage = null;
		Image _cancelImage = null;

		PictureBox _prg = null;

		// Events

		public delegate void LinkClickedHandler(Object sender, GridLinkClickedEventArgs e);

		/// <summary>
		/// Link click event
		/// </summary>
		public event LinkClickedHandler LinkClicked;


		/// <summary>
		/// Row index to { link title, link content }.
		/// </summary>
		Dictionary<int, string[]> _linkcontents = new Dictionary<int, string[]>();
		public Dictionary<int, string[]> Linkcontents
		{
			get { return _linkcontents; }
			set { _linkcontents = value; }
		}
		
		private void RaiseLinkClicked(string linktext, string linkContent)
		{
			if (LinkClicked != null)
			{
				GridLinkClickedEventArgs e = new GridLinkClickedEventArgs(linkContent, linktext);
				// The grid, not this object, is passed as sender.
				LinkClicked(_grid, e);
			}
		}


		public GridProgress(DataGridView view)
		{
			// The grid is configured before _rowHeight is read and before the delegates are bound.
			_grid = ConfigureGrid(view);
			_rowHeight = _grid.RowTemplate.Height;

			SetLastItemDone = new SetItemDoneDelegate(this.SetLastProgressItemDoneEx);
			AddRowDelegate = new CreateRowDelegate(this.CreateRowEx);
			AddLink = new AddLinkDelegate(this.AddLinkEx);
			HideImageDelegate = new VoidDelegate(this.HideImageEx);
			PositionProgressImageDelegate = new VoidDelegate(this.PositionProgressImageEx);

			ThreadHelper.WaitForHandleCreated(view);
		}

		public void Init()
		{
			_linkcontents.Clear();
		}

		public void AddLinkContent(string title, string content)
		{
			// Keyed to the current last row, so call it right after that row's AddProgress; a
			// second link on the same row throws because Dictionary.Add rejects duplicate keys.
			// Entries with both strings empty are ignored.
			if(title.Length > 0 || content.Length > 0)
				_linkcontents.Add(LastItem, new string[] { title, content });
		}

		public void ConfigureProgressBox(PictureBox result)
		{
			lock (result)
			{
				result.SizeMode = PictureBoxSizeMode.StretchImage;
				// Reads DoneImage's size, so DoneImage must be set first; the box is 4 pixels
				// larger than that image each way. This call must also precede AddProgress and the
				// End methods, which use _prg.
				result.Size = new System.Drawing.Size(_doneImage.Width + 4, _doneImage.Height + 4);
			}
			_prg = result;
		}

		private DataGridView ConfigureGrid(DataGridView view)
		{
			view.AllowUserToAddRows = false;
			view.AllowUserToDeleteRows = false;
			view.AllowUserToResizeColumns = false;
			view.AllowUserToResizeRows = false;
			view.BackgroundColor = SystemColors.Window;
			view.BackColor = SystemColors.Window;
			view.GridColor = SystemColors.Window;
			view.ColumnHeadersVisible = false;
			view.DefaultCellStyle.SelectionBackColor = SystemColors.Window;
			view.DefaultCellStyle.SelectionForeColor = SystemColors.WindowText;
			view.RowHeadersVisible = false;
			view.ReadOnly = true;
			view.CellContentClick += new DataGridViewCellEventHandler(view_CellContentClick);

			view.Columns.Clear();

			DataGridViewImageColumn img = new DataGridViewImageColumn();
			DataGridViewTextBoxColumn txt = new DataGridViewTextBoxColumn();
			DataGridViewLinkColumn lnk = new DataGridViewLinkColumn();

			// Column order matters: index 0 holds the image, 1 the step text and 2 the link,
			// matching the indexes used by SetLastProgressItemDoneEx, AddLinkEx and the click
			// handler.
			img.Width = 30;
			txt.Width = 190;
			lnk.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
			lnk.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

			view.Columns.Add(img);
			view.Columns.Add(txt);
			view.Columns.Add(lnk);
			return view;
		}

		private void view_CellContentClick(object sender, DataGridViewCellEventArgs e)
		{
			// Only the link column (index 2) raises LinkClicked.
			if (e.ColumnIndex != 2)
				return;
			RaiseLinkClicked(this.GetLinkText(e.RowIndex), this.GetLinkContent(e.RowIndex));
		}

		private string GetLinkContent(int p)
		{
			// Rows without a stored link give an empty string rather than throwing.
			if (_linkcontents.ContainsKey(p))
				return _linkcontents[p][1];
			return "";
		}
		private string GetLinkText(int p)
		{
			if (_linkcontents.ContainsKey(p))
				return _linkcontents[p][0];
			return "";
		}

		/// <summary>
		/// Add progress in thread safe way
		/// </summary>
		/// <param name="title">progress title</param>
		public void AddProgress(string title)
		{
			// The previous step is marked done before the new row appears, so only the newest row
			// keeps the empty image.
			this.SetLastProgressItemDone();

			CreateRow(_emptyImage, title);

			// Moves the progress picture onto the row just added.
			PositionProgressImage();
		}


		/// <summary>
		/// End cancelled
		/// </summary>
		public void EndCancel()
		{
			this.SetLastProgressItemDone();

			// A blank row separates the steps from the closing status row.
			CreateEmptyRow();
			CreateRow(_cancelImage, "Operation aborted by user.");

			HideImage();
			// Links are written only here at the end, so they appear once the run finishes.
			ApplyLinks();
		}

		/// <summary>
		/// End error
		/// </summary>
		public void EndError()
		{
			this.SetLastProgressItemDone();

			CreateEmptyRow();
			CreateRow(_errorImage, "Operation completed with errors.");

			_prg.Visible = false;  // keep hidden

			ApplyLinks();
			HideImage();
		}

		/// <summary>
		/// End succesfully
		/// </summary>
		public void EndSuccesfully()
		{
			this.SetLastProgressItemDone();
			CreateEmptyRow();

			CreateRow(_doneImage, "All operations completed successfully.");

			HideImage();
			ApplyLinks();
		}

		/// <summary>
		/// Prepare for cancel
		/// </summary>
		public void PrepareCancel()
		{
			AddProgress("Aborting operation...");
		}

		/// <summary>
		/// Set last progress item to done, in a thread safe way
		/// </summary>
		public void SetLastProgressItemDone()
		{
			// Without a window handle Invoke cannot run, so the update is dropped rather than
			// queued.
			if (_grid.IsHandleCreated)
			{
				
				// Invoke is synchronous: the worker waits until the UI thread has updated the row.
				_grid.Invoke(SetLastItemDone);
				
			}
		}

		public void ApplyLinks()
		{
			if(!_grid.IsHandleCreated) 
				return;

			foreach (int i in _linkcontents.Keys)
			{
				// Writes only the title (index 0) into column 2 of the keyed row; the content
				// stays in the dictionary for the click handler.
				_grid.Invoke(AddLink, new object[] { i, _linkcontents[i][0] });
			}
		}
		private void PositionProgressImage()
		{
			if (_prg.IsHandleCreated)
			{
				
				_prg.Invoke(PositionProgressImageDelegate);
		
			}
		}

		private void HideImage()
		{
			if (_prg.IsHandleCreated)
			{
				_prg.Invoke(HideImageDelegate);
			}
		}

		private void HideImageEx()
		{
			_prg.Visible = false;
		}
		private void AddLinkEx(int i, string title)
		{
			_grid[2,i].Value = title;
		}

		private void SetLastProgressItemDoneEx()
		{
			lock (_grid)
			{
				int row = LastItem;
				// -1 means the grid has no rows yet, as on the first AddProgress call.
				if (row == -1)
					return;

				// Scrolls so the finished row is visible before its image changes to DoneImage.
				_grid.FirstDisplayedScrollingRowIndex = row;
				_grid[0, row].Value = DoneImage;
				
			}
		}

		private void CreateEmptyRow()
		{
			CreateRow(_emptyImage, string.Empty);
		}

		private void CreateRow(Image img, string operation)
		{
			// Held across the synchronous Invoke, so concurrent CreateRow calls from worker
			// threads add rows one at a time.
			lock (_grid)
			{
				if (_grid.IsHandleCreated)
				{
					_grid.Invoke(AddRowDelegate, img, operation);
				}
			}
		}

		private void CreateRowEx(Image img, string operation)
		{
			_grid.Rows.Add(img, operation);
			// LastItem now points at the row just added, so the newest step stays in view.
			_grid.FirstDisplayedScrollingRowIndex = LastItem;
		}

		private void PositionProgressImageEx()
		{
			lock (_prg)
			{
				// Rows below the first visible row times row height, plus a 5-pixel margin.
				// Example: grid Top 10, LastItem 7, first visible row 3, row height 22 gives 10 +
				// 4*22 + 5 = 103.
				_prg.Top = _grid.Top + (LastItem - _grid.FirstDisplayedScrollingRowIndex) * _rowHeight + 5;
				_prg.Left = _grid.Left + 6;
			}
		}

		// Properties

		private int LastItem
		{
			get
			{
				// -1 when the grid is empty.
				return _grid.Rows.Count - 1;
			}
		}

		public Image CancelImage
		{
			get { return _cancelImage; }
			set { _cancelImage = value; }
		}
		
		public Image DoneImage
		{
			get { return _doneImage; }
			set { _doneImage = value; }
		}

		public Image EmptyImage
		{
			get { return _emptyImage; }
			set { _emptyImage = value; }
		}

		public Image ErrorImage
		{
			get { return _errorImage; }
			set { _errorImage = value; }
		}

		//  Delegates
		private delegate void CreateRowDelegate(Image img, string operation);

		private CreateRowDelegate AddRowDelegate = null;

		private delegate void SetItemDoneDelegate();

		private SetItemDoneDelegate SetLastItemDone = null;

		private delegate void AddLinkDelegate(int i, string title);

		private AddLinkDelegate AddLink = null;

		private delegate void VoidDelegate();
		private VoidDelegate HideImageDelegate = null;

		private VoidDelegate PositionProgressImageDelegate = null;

	}
}
