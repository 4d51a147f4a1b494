namespace BrisaTec.Ccg {
	// The button numbers Input.GetMouseButton takes
	public enum MouseButton {
		Left = 0,
		Right = 1,
		Middle = 2,
	}
}
