using System;
using System.Windows;
using System.Windows.Controls;
using pelmeDex.Dialogs;

namespace pelmeDex;

public partial class HistoryScreen
{
	/// <summary>
	/// Plays or stops the audio file used for voice notes and automatic record audio.
	/// </summary>
	private void Play(Button button, string location)
	{
		// Clicking the clip that is loaded toggles it: stop if playing, otherwise replay.
		if (location.Equals(soundPlayer.SoundLocation))
		{
			if (soundPlayer.IsPlaying)
			{
				soundPlayer.Stop();
			}
			else
			{
				// The handler unsubscribes itself when playback ends, so each play adds exactly
				// one.
				soundPlayer.PlayCompleted += OnSoundPlayed;
				button.Content = "Stop Listening";
				soundPlayer.Play();
			}
		}
		else
		{
			if (soundPlayer.IsPlaying)
			{
				soundPlayer.Stop();
			}
			// A different clip stops the current one before switching location.
			soundPlayer.SoundLocation = location;
			soundPlayer.PlayCompleted += OnSoundPlayed;
			button.Content = "Stop Listening";
			soundPlayer.Play();
		}

		void OnSoundPlayed()
		{
			soundPlayer.PlayCompleted -= OnSoundPlayed;
			// Completion may fire off the UI thread, so the button text is reset through the
			// dispatcher.
			Dispatcher.Invoke(ResetButton);

			void ResetButton() => button.Content = "Listen";
		}
	}

	/// <summary>
	/// Plays the user-recorded voice note for the selected history entry.
	/// </summary>
	private void VoiceNote_Click(object sender, RoutedEventArgs e)
	{
		HistoryEntry entry = (HistoryEntry)RunDataGrid.SelectedItem;
		Play((Button)sender, HistoryManager.Instance.GetVoiceNotePath(entry));
	}

	/// <summary>
	/// Plays the automatic audio record clip tied to a report event.
	/// </summary>
	private void AudioRecord_Click(object sender, RoutedEventArgs e)
	{
		HistoryEntry entry = (HistoryEntry)RunDataGrid.SelectedItem;
		// Template buttons carry their event in DataContext; the entry comes from the grid
		// selection.
		Report.AutomaticRecordEvent ev = (sender as Button)!.DataContext as Report.AutomaticRecordEvent;
		Play((Button)sender, HistoryManager.Instance.GetAudioPath(entry, ev.Timestamp));
	}

	/// <summary>
	/// Adds a text note to the selected history entry.
	/// </summary>
	private void AddNote_Click(object sender, RoutedEventArgs e)
	{
		var dialog = new NoteDialog
		{
			Owner = Window.GetWindow(this),
			Title = "Add Note",
			Text = "",
			ShowDelete = false
		};

		if (dialog.ShowDialog() == true)
		{
			// The note is saved only if a run is still selected; the report is rebuilt so the note
			// shows.
			HistoryEntry? selectedRun = RunDataGrid.SelectedItem as HistoryEntry;
			if (selectedRun != null)
			{
				HistoryManager.Instance.AddNote(selectedRun, new TextNote
				{
					Text = dialog.Text,
					Timestamp = DateTime.Now
				});

				Report report = HistoryManager.Instance.BuildReport(selectedRun);
				Summary.DataContext = report;
			}
		}
	}

	/// <summary>
	/// Edits or deletes an existing text note on the selected history entry.
	/// </summary>
	private void EditNote_Click(object sender, RoutedEventArgs e)
	{
		HistoryEntry entry = (HistoryEntry)RunDataGrid.SelectedItem;
		Report.TextNoteEvent note = (sender as Button)!.DataContext as Report.TextNoteEvent;

		var dialog = new NoteDialog
		{
			Owner = Window.GetWindow(this),
			Title = "Edit Note",
			Text = note.Note,
			ShowDelete = true
		};

		if (dialog.ShowDialog() == true)
		{
			note.Note = dialog.Text;
			HistoryManager.Instance.UpdateNote(entry, note);
		}
		else if (dialog.Delete)
		{
			var messageDialog = new MessageDialog
			{
				Owner = Window.GetWindow(this),
				Title = "Delete note?",
				Message = "Delete this note?",
				ShowCancel = true,
			};
			if (messageDialog.ShowDialog() == true)
			{
				HistoryManager.Instance.DeleteNote(entry, note);
				Summary.DataContext = HistoryManager.Instance.BuildReport(entry);
				// The graph is rebuilt so the removed note's marker disappears.
				Graph.Build((DosimeterLog)Logs.DataContext, entry, (Report)Summary.DataContext);
			}
		}
	}

	/// <summary>
	/// Edits the bounds and offset of a zone on the selected history entry.
	/// </summary>
	private void EditZone_Click(object sender, RoutedEventArgs e)
	{
		HistoryEntry entry = (HistoryEntry)RunDataGrid.SelectedItem;
		OffsetZone zone = (sender as Button)!.DataContext as OffsetZone;

		var dialog = new ZoneDialog
		{
			Owner = Window.GetWindow(this),
			Title = "Edit Zone",
			Start = zone.Start,
			End = zone.End,
			Offset = zone.Offset,
			IsExclusion = zone.IsExclusionZone
		};

		if (dialog.ShowDialog() == true)
		{
			zone.Start = dialog.Start;
			zone.End = dialog.End;
			// Exclusion zones always store an offset of zero.
			zone.Offset = dialog.IsExclusion ? 0.0 : dialog.Offset;

			// Remove and re-add to cause a core update
			HistoryManager.Instance.DeleteZone(entry, zone);
			HistoryManager.Instance.AddOffsetZone(entry, zone);
		}
	}

	/// <summary>
	/// Deletes a zone after user confirmation.
	/// </summary>
	private void DeleteZone_Click(object sender, RoutedEventArgs e)
	{
		HistoryEntry entry = (HistoryEntry)RunDataGrid.SelectedItem;
		OffsetZone zone = (sender as Button)!.DataContext as OffsetZone;

		var messageDialog = new MessageDialog
		{
			Owner = Window.GetWindow(this),
			Title = "Delete zone?",
			Message = "Delete this zone?",
			ShowCancel = true,
		};
		if (messageDialog.ShowDialog() == true)
		{
			HistoryManager.Instance.DeleteZone(entry, zone);
		}
	}

	/// <summary>
	/// Adds an offset or exclusion zone to the selected history entry.
	/// </summary>
	private void AddZone_Click(object sender, RoutedEventArgs e)
	{
		// The new zone defaults to spanning the whole run, as an exclusion.
		HistoryEntry entry = (HistoryEntry)RunDataGrid.SelectedItem;

		var dialog = new ZoneDialog
		{
			Title = "Add Zone",
			Owner = Window.GetWindow(this),
			Start = TimeSpan.FromSeconds(0),
			End = entry.Runtime,
			IsExclusion = true
		};
		if (dialog.ShowDialog() == true)
		{
			var zone = new OffsetZone
			{
				Start = new TimeSpan(dialog.StartHour, dialog.StartMinute, dialog.StartSecond),
				End = new TimeSpan(dialog.EndHour, dialog.EndMinute, dialog.EndSecond),
				Offset = dialog.IsExclusion ? 0.0 : dialog.Offset,
			};
			HistoryManager.Instance.AddOffsetZone(entry, zone);
		}
	}
}
