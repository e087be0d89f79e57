using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;

namespace Pelvetro.WebConnector.Admin
{
	//Encapsulated datagrid row double click binding
	public class DataGridRowBehavior
	{
		/// <summary>
		/// Behavior implementation
		/// </summary>
		private static void OnDoubleClick(DependencyObject target, DependencyPropertyChangedEventArgs e)
		{
			DataGridRow dataGridRow = target as DataGridRow;

			//Check if target is DataGridRow type
			if (dataGridRow == null)
			{
				// Attaching this behavior to any element other than a DataGridRow fails here.
				throw new InvalidOperationException("This behavior can be attached to a DataGridRow item only.");
			}

			//Set event
			if (e.NewValue != null && e.OldValue == null)
			{
				dataGridRow.PreviewMouseDoubleClick += OnPreviewMouseDoubleClick;
			}
			//Unset event
			else if (e.NewValue == null && e.OldValue != null)
			{
				dataGridRow.PreviewMouseDoubleClick -= OnPreviewMouseDoubleClick;
			}
		}

		/// <summary>
		/// Raise double click event
		/// </summary>
		private static void OnPreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			ICommand doubleClickCommand = (ICommand)((DataGridRow)sender).GetValue(OnDoubleClickProperty);
			if (doubleClickCommand != null)
			{
				// The mouse event args are passed as the command parameter.
				doubleClickCommand.Execute(e);
			}
		}

		/// <summary>
		/// Called when AttachedBehavior associated with a DataGridRow, is attached.
		/// In this case this class just registers the double click event
		/// </summary>
		public static DependencyProperty OnDoubleClickProperty = DependencyProperty.RegisterAttached("OnDoubleClick", typeof(ICommand), typeof(DataGridRowBehavior), new UIPropertyMetadata(new PropertyChangedCallback(OnDoubleClick)));

		/// <summary>
		/// Property setter - sets the attached property value
		/// </summary>
		public static void SetOnDoubleClick(DependencyObject target, ICommand value)
		{
			target.SetValue(OnDoubleClickProperty, value);
		}
	}
}
