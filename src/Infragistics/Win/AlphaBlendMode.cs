namespace Infragistics.Win
{
	/// <summary>
	/// Specifies the alpha blend options to use when drawing images.
	/// </summary>
	public enum AlphaBlendMode
	{
		/// <summary>
		/// Disables alpha blending
		/// </summary>
		Disabled		= 0,

		/// <summary>
		/// Uses standard alpha blending (AlphaBlend Pinvoke)
		/// </summary>
		Standard		= 1,

		/// <summary>
		/// Uses optimized alpha blending (Uses a faster alpha blend algorithm implemented in managed code)
		/// </summary>
		Optimized		= 2,
	}
}
