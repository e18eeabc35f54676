/*
 * Reads an enum value's DescriptionAttribute text, and masks the middle of a string. The first
 * start characters and a resource-configured number of trailing characters stay visible.
 */
using System;
using System.Linq;
using System.Reflection;
using VALDEREN.Common;

namespace VALDEREN.Common.Helper;

public static class ExtensionMethods
{
	public static string GetDescription(this Enum GenericEnum)
	{
		MemberInfo[] member = GenericEnum.GetType().GetMember(GenericEnum.ToString());
		if (member != null && member.Length != 0)
		{
			object[] customAttributes = member[0].GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), inherit: false);
			if (customAttributes != null && customAttributes.Any())
			{
				return ((System.ComponentModel.DescriptionAttribute)customAttributes.ElementAt(0)).Description;
			}
		}
		// A value with no attribute, or a flags combination that names no single member, falls
		// back to ToString.
		return GenericEnum.ToString();
	}

	public static string MaskTillLastNChar(this string source, int start, char maskCharacter)
	{
		int unmaskedCharCount = Convert.ToInt32(Resource.StringLastUnMaskCharCount);
		// For example, "1234567890" with start 2 and 4 unmasked gives a length of 4 and
		// "12****7890". A string that is too short clamps to 0 and stays unchanged.
		int maskLength = Math.Max(source.Length - start - unmaskedCharCount, 0);
		return Mask(source, start, maskLength, maskCharacter);
	}

	private static string Mask(this string source, int start, int maskLength, char maskCharacter)
	{
		// An empty source throws here for any non-negative start.
		if (start > source.Length - 1)
		{
			throw new ArgumentException("Start position is greater than string length");
		}
		if (maskLength > source.Length)
		{
			throw new ArgumentException("Mask length is greater than string length");
		}
		if (start + maskLength > source.Length)
		{
			throw new ArgumentException("Start position and mask length imply more characters than are present");
		}
		string mask = new string(maskCharacter, maskLength);
		string prefix = source.Substring(0, start);
		string suffix = source.Substring(start + maskLength);
		return prefix + mask + suffix;
	}
}
