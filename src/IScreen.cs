/*
 * Contract for a screen with a labelled action button that reacts to dosimeter selection and to
 * single or bulk actions.
 */
using System.Collections.Generic;
using System.Windows;

namespace pelmeDex {
	interface IScreen {
		string      ActionButtonLabel      { get; }
		Visibility  ActionButtonVisibility { get; }

		void SelectDosimeter(DosimeterIdentifier id);
		void ActionClick(DosimeterIdentifier id);
		void AllActionClick(List<DosimeterIdentifier> dosimeters);
	}
}
