namespace Infragistics.Win
{
	using System;
	using System.Runtime.InteropServices;




	/// <summary>
	/// Enumeration used by the appearance class to store the property values.
	/// This enumeration is also used to determine if a given property has been set.
	/// </summary>
	/// <remarks>
	///	<p class="body">This enumeration contains the unique identifiers for each of the properties in the Appearance class.
	/// This enumeration is used to determine if a specific value has been changed and should be used when subclassing Appearance
	/// and adding additional properties.</p>
	/// </remarks>
	[ ComVisible( false ), Flags ]
	public enum AppearancePropFlags : long
	{
		/// <summary>
		/// Each property has its own bit, so a set of assigned properties fits in one long value.
		/// </summary>
		BackColor					=  0x01,
		ForeColor					=  0x02,
		BorderColor					=  0x04,			
		/// <summary>
		/// FontData is the OR of FontName 0x08, FontBold 0x200000, FontItalic 0x400000,
		/// FontUnderline 0x800000, FontStrikeout 0x1000000 and FontSize 0x2000000, which gives
		/// 0x3E00008. It must be rebuilt whenever a font flag is added or changed.
		/// </summary>
		FontData					= 0x3E00008,  // See note below
										// Note, the FontData flag is a bitmask
										// of all the font flags (FontName, FontBold etc).
										// We should always remember to update this constant
										// if any new fonts are added or if any of
										// the existing font flags are changed.
										//
		FontName					=  0x08,
		TextHAlign					= 0x010,
		TextVAlign					= 0x020,
		ImageHAlign					= 0x040,
		ImageVAlign					= 0x080,
		Image						=  0x100,
		/// <summary>
		/// Bit 0x200 is not assigned to any property.
		/// </summary>
		ImageBackgroundOrigin		= 0x400,
		ImageBackgroundStyle		= 0x800,
		ImageBackground				= 0x1000,
		ImageBackgroundAlpha		= 0x2000,
		ImageAlpha					= 0x4000,
		AlphaLevel					= 0x8000,
		BackColorAlpha				= 0x10000,
		ForegroundAlpha				= 0x20000,
		BorderAlpha					= 0x40000,
		ForeColorDisabled			= 0x80000,
		BackColorDisabled			= 0x100000,

		/// <summary>
		/// These five font bits, together with FontName, make up FontData.
		/// </summary>
		FontBold					= 0x00200000,
		FontItalic					= 0x00400000,
		FontUnderline				= 0x00800000,
		FontStrikeout				= 0x01000000,
		FontSize					= 0x02000000,

		BackColor2					= 0x4000000,

		BackColorDisabled2			= 0x8000000,

		BackGradientStyle			= 0x10000000,

		TextTrimming				= 0x20000000,

		BorderColor3DBase			= 0x40000000,

		/// <summary>
		/// This evaluates to 0x80000000, bit 31. The arithmetic is done as long so the value stays
		/// positive. Values from here on need the long base type.
		/// </summary>
		ThemedElementAlpha			= UInt32.MaxValue & ~0x7fffffff,

		BackHatchStyle				= 0x100000000,

		BackGradientAlignment		= 0x200000000,

		ImageBackgroundStretchMargins = 0x400000000,

		ImageBackgroundDisabled		= 0x800000000,

		BorderColor2				 = 0x1000000000,

		/// <summary>
		/// Composite mask. Because it includes ThemedElementAlpha, testing it for any set bit also
		/// reports that flag.
		/// </summary>
		AllImageProps = ImageHAlign | ImageVAlign
						| Image | ImageAlpha | ThemedElementAlpha ,

		AllImageBackgroundProps = ImageBackgroundStretchMargins
									| ImageBackgroundDisabled,

		/// <summary>
		/// Covers bits 0 through 36, so it includes BorderColor2 0x1000000000 and every lower flag,
		/// but not Cursor. A new render flag above bit 36 needs this mask widened.
		/// </summary>
		AllRender = 0x1FFFFFFFFF,

		/// <summary>
		/// Cursor is kept outside AllRender, so render-only checks ignore it.
		/// </summary>
		Cursor						= 0x2000000000,

		AllRenderAndCursor			=  AllRender | Cursor
	}


	/// <summary>
	/// Ids used to identify a specific appearance property when using a PropIdValue, which eliminates boxing.
	/// </summary>
	public enum AppearancePropIds
	{
		/// <summary>
		/// These ids are sequential numbers, not the bit values in AppearancePropFlags; do not mix
		/// the two.
		/// </summary>
		BackColor = 1,
		ForeColor = 2,
		BorderColor = 3,
		FontData = 4,
		TextHAlign = 5,
		TextVAlign = 6,
		ImageHAlign = 7,
		ImageVAlign = 8,
		Image = 9,
		/// <summary>
		/// Id 10 is skipped.
		/// </summary>
		ImageBackgroundOrigin = 11,
		ImageBackgroundStyle = 12,
		ImageBackground = 13,
		ImageBackgroundAlpha = 14,
		ImageAlpha = 15,
		AlphaLevel = 16,
		BackColorAlpha = 17,
		ForegroundAlpha = 18,
		BorderAlpha = 19,
		/// <summary>
		/// Cursor takes id 20 even though its flag is the highest bit.
		/// </summary>
		Cursor = 20,
		ForeColorDisabled = 21,
		BackColorDisabled = 22,
		BackColor2 = 23,
		BackColorDisabled2 = 24,
		BackGradientStyle = 25,
		TextTrimming = 26,
		BorderColor3DBase = 27,
		ThemedElementAlpha = 28,
		BackHatchStyle = 29,
		BackGradientAlignment = 30,
		ImageBackgroundStretchMargins = 31,
		ImageBackgroundDisabled = 32,
		BorderColor2 = 33,
		
		/// <summary>
		/// Non-appearance-property ids start at 1000 (0x3E8) through 1003 to stay clear of the
		/// property ids.
		/// </summary>
		AppearancesCollection = 0x3E8,
		Appearance = 0x3E9,
		StyleLibraryName=0x3EA,
		StyleResourceName=0x3EB
	}

} // namespace Infragistics.Win//
