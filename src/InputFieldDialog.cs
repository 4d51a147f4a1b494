using BrisaTec.Util;

namespace BrisaTec.Ccg {
	// A dialog panel that asks for a line of text
	public class InputFieldDialog : XPanel {
	}
}
