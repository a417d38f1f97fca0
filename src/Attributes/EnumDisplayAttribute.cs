using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace PixelDL.Attributes
{
	/// <summary>
	/// 列挙体のメンバーにつける表示用の属性クラスです。
	/// 列挙体のメンバーにこの属性を割り当てると、メンバーの名前の代わりに
	/// 属性に設定された文字列を表示することができます。
	/// </summary>
	[AttributeUsage (AttributeTargets.Field, AllowMultiple =false)]
	public class EnumDisplayAttribute : Attribute
	{
		/// <summary> 列挙体に表示する文字列を取得します</summary>
		public string DisplayName { get; private set; }

		/// <summary>
		/// クラスのインスタンスを初期化します。
		/// </summary>
		public EnumDisplayAttribute (string displayName)
		{
			this.DisplayName = displayName;
		}

		/// <summary>
		/// 指定した列挙体のメンバーに対して、この属性に設定した表示用の文字列を返します。
		/// </summary>
		/// <param name="value">表示用の文字列を取得する列挙体のメンバー</param>
		/// <remarks>
		/// 指定した列挙体のメンバーに EnumDisplay 属性の割り当てが無い場合は、
		/// 空文字列を返します。
		/// </remarks>
		public static string GetDisplyName (Enum value)
		{
			// EnumDisplay属性から表示用の文字列を取得します
			EnumDisplayAttribute enumDisplayAttr = GetEnumAttr (value);
			// Members without an EnumDisplay attribute yield an empty string, not the member name,
			// so callers cannot tell an unlabelled member from one labelled with an empty string.
			if (enumDisplayAttr != null) {
				return enumDisplayAttr.DisplayName;
			}
			return string.Empty;
		}

		/// <summary>
		/// 指定した列挙体のメンバーに対して、この属性に設定した表示用の文字列を Dictionary で返します。
		/// </summary>
		public static Dictionary<T, string> GetDisplayNames<T> ()
		{
			// Enumの値を取得
			FieldInfo[] fields = typeof (T).GetFields ();
			// Only fields carrying the attribute become keys; reflection also returns the enum's
			// value__ field, which has no attribute and is skipped here.
			Dictionary<T, string> dic = new Dictionary<T, string> ();
			foreach (var field in fields) {
				EnumDisplayAttribute[] enumDisplayAttrs
					= (EnumDisplayAttribute[])field.GetCustomAttributes (typeof (EnumDisplayAttribute), false);

				if (enumDisplayAttrs.Length <= 0) {
					continue;
				}
				// Only the first attribute is used; AllowMultiple is false, so there is at most
				// one.
				dic.Add ((T)field.GetValue (null), enumDisplayAttrs [0].DisplayName);
			}

			return dic;
		}

		/// <summary>
		/// 列挙体のメンバーから EnumDisplay 属性を取得します。
		/// </summary>
		/// <param name="value">表示用の文字列を取得する列挙体のメンバー</param>
		/// <returns>
		/// 指定した列挙体のメンバーから EnumDisplay 属性を取得します。
		/// 属性が割り当てられていない場合もしくは指定した値に問題がある場合は、Null を返します。
		/// </returns>
		/// <seealso cref="https://msdn.microsoft.com/ja-jp/library/w3f99sx1(v=vs.110).aspx"/>
		private static EnumDisplayAttribute GetEnumAttr (Enum value)
		{
			// Enum.GetName returns null for a value that is not a defined member, such as a
			// combination not declared in a flags enum, and the GetField call below then fails.
			Type type = value.GetType ();
			string name = Enum.GetName (type, value);
			EnumDisplayAttribute[] attrs =
				(EnumDisplayAttribute[])type.GetField (name).GetCustomAttributes (typeof (EnumDisplayAttribute), false);
			return attrs.Length == 0 ? null : attrs [0];
		}
	}
}
