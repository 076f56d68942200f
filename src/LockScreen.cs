/*
 * Shows a centred card with the licence status, a key box, a buy button and the reassurance text.
 * The constructor builds the card, wires the button and the Enter key to Activate, then calls
 * Render to fill the heading and body from Licensing.Status. Activate sends the trimmed key to the
 * licensing client, reports the outcome in the note line through Say, and hands the returned
 * status to Licensing.Set. _busy keeps activations from overlapping.
 */
namespace Vigil;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Core;
using Ui;

using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;

/// <summary>
/// What is shown instead of the dashboard when there is no usable licence.
/// </summary>
public sealed class LockScreen : Grid
{
	private readonly TextBlock _head = Kit.T("", 26, null, true);
	private readonly TextBlock _text = Kit.T("", 14, Kit.Dim, wrap:true);
	private readonly TextBlock _note = Kit.T("", 12.5, Kit.Bad, wrap:true);
	private readonly TextBox _key = new() { Width = 340, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper, FontSize = 14 };
	private readonly Button _enter = new() { Content = "Enter licence key", Margin = new Thickness(10, 0, 0, 0) };
	private readonly Button _buy = new() { Content = "Buy a licence" };
	/// <summary>
	/// Set for the whole awaited activation, so a second click or Enter press meanwhile is ignored.
	/// </summary>
	private bool _busy;

	public LockScreen()
	{
		Background = Kit.Bg;
		_text.TextAlignment = _note.TextAlignment = _head.TextAlignment = TextAlignment.Center;

		var keyRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
		keyRow.Children.Add(_key);
		keyRow.Children.Add(_enter);

		_buy.HorizontalAlignment = HorizontalAlignment.Center;

		var logo = MainWindow.Logo(64);
		logo.HorizontalAlignment = HorizontalAlignment.Center;
		var fine = Kit.T("Your monitors and everything Vigil has recorded are kept on this PC. Checking starts again as soon as a key is accepted, and the time in between is shown as a gap, not as downtime.", 12.5, Kit.Faint, wrap:true);
		fine.TextAlignment = TextAlignment.Center;

		var copy = Kit.T($"Vigil {Licensing.Version}", 11.5, Kit.Faint);
		copy.HorizontalAlignment = HorizontalAlignment.Center;

		var card = Kit.Card(Kit.Stack(18, logo, _head, _text, keyRow, _note, _buy, fine, copy), 36);
		card.MaxWidth = 640;
		card.VerticalAlignment = VerticalAlignment.Center;
		card.Margin = new Thickness(24);
		Children.Add(card);

		_enter.Click += async (_, _) => await Activate();
		_key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
		_buy.Click += (_, _) => Kit.Open(Licensing.StoreUrl);

		Render();
	}

	/// <summary>Re-reads the licence status.</summary>
	public void Render()
	{
		var st = Licensing.Status;
		// TrialExpired and Unlicensed share the trial-ended wording; any other state shows its
		// short label and the status message.
		var expired = st.State is Mint.Client.LicenceState.TrialExpired or Mint.Client.LicenceState.Unlicensed;

		_head.Text = expired ? "The trial has ended" : Licensing.ShortLabel(st);
		// The status message is added to the trial text only when it mentions the clock.
		_text.Text = expired
			? "Vigil was free to try for 14 days. It has now stopped: nothing is being checked " +
			  $"and no alerts are sent, and the overview, monitors, incidents, reports and alert settings are " +
			  $"closed until a licence key is entered." +
			  (st.Message.Contains("clock") ? "\n\n" + st.Message : "")
			: st.Message + " Vigil has stopped checking and alerting until this is sorted out.";

		// Render never changes the note's text, so a message left by Activate stays visible after
		// a re-render; only an empty note is hidden.
		if (_note.Text == "") _note.Visibility = Visibility.Collapsed;
	}

	private async Task Activate()
	{
		if (_busy) return;
		var key = _key.Text.Trim();
		if (key == "")
		{
			Say("Type or paste the licence key from your purchase email first.");
			return;
		}

		// Set before the await so a repeat call during the request returns at the guard.
		_busy = true;
		Say("Checking the key…", Kit.Dim);
		try
		{
			var r = await Licensing.Client.ActivateAsync(key);
			// The key is kept on failure so it can be corrected rather than retyped.
			if (r.Success) _key.Clear();
			// An empty message on success hides the note through Say.
			Say(r.Success ? "" : r.Message);
			// Runs on failure too, so the returned status is applied either way.
			Licensing.Set(r.Status);
		}
		catch (Exception e)
		{
			// The full exception goes to the log; only its message is shown on screen.
			Core.Log.Write("Licence action: " + e);
			Say("Something went wrong: " + e.Message);
		}
		finally
		{
			_busy = false;
		}
	}

	private void Say(string text, Brush color = null)
	{
		_note.Text = text;
		// Without a colour the note uses the error shade, as for the empty-key prompt.
		_note.Foreground = color ?? Kit.Bad;
		_note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
	}
}
