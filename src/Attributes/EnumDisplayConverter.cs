using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace PixelDL.Attributes
{
	/// <summary>
	/// 列挙体を文字列に変換するためのコンバータクラスです。
	/// </summary>
	public class EnumDisplayConverter : EnumConverter {

		private Type enumType;

		/// <summary>
		/// 引数として指定された列挙体コンバータクラスを初期化します。
		/// </summary>
		/// <param name="type">列挙体の型</param>
		public EnumDisplayConverter(Type type) : base(type) {
			this.enumType = type;
		}

		/// <summary>
		/// オブジェクト内のプロパティの型を返します。
		/// </summary>
		/// <param name="context">ITypeDescriptorContext</param>
		/// <param name="destType">dstType 引数</param>
		/// <returns>プロパティの型</returns>
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destType) {
			return destType == typeof(string);
		}

		/// <summary>
		/// オブジェクトを別の型へ変換します。
		/// </summary>
		/// <param name="context">ITypeDescriptorContext</param>
		/// <param name="culture">CultureInfo</param>
		/// <param name="value">変換する値</param>
		/// <param name="destType">変換先の型</param>
		/// <returns>EnumDisplay 属性に割り当てられた文字列</returns>
		public override object ConvertTo(ITypeDescriptorContext context,
		                                 CultureInfo culture, object value, Type destType) {
			
			// A value with no named member makes GetName return null, so this lookup fails before
			// the fallback to ToString can be reached.
			FieldInfo fi = this.enumType.GetField(Enum.GetName(this.enumType, value));
			
			EnumDisplayAttribute attr = Attribute.GetCustomAttribute(fi, typeof(EnumDisplayAttribute)) as EnumDisplayAttribute;
			// Members without the attribute show their identifier, unlike GetDisplyName, which
			// returns an empty string for them.
			return attr != null ? attr.DisplayName : value.ToString();
		}

		/// <summary>
		/// 指定された型か、指定された型からコンバータクラスが使用できるかどうかを返します。
		/// </summary>
		/// <returns>
		///   指定された型か、指定された型からコンバータクラスが使用できる場合は true。それ以外の場合は false。
		/// </returns>
		/// <param name="context">
		///   <see cref="T:System.ComponentModel.ITypeDescriptorContext" />.this 
		///   コンバーターの <see cref="P:System.ComponentModel.MemberDescriptor.Name" /> 属性が示すプロパティの場所を指定します。
		///   このパラメーターは、コンバーターのオブジェクトを指定します。
		///   通常、さらにコンテキスト情報を提供するプロパティ プロバイダーは Component.Site をオブジェクトのコンテキストから取得し、
		///   さらに <see cref="T:System.ComponentModel.IContainer" /> を取得して、
		///   最後に <see cref="M:System.ComponentModel.IContainer.GetService" /> を呼び出してこのメソッドに供給されるオブジェクトを取得します。
		///   ただし、プロパティの値を置き換えると、オブジェクトは OnComponentChanged を呼び出し、
		///   オブジェクトが IComponentChangeService を実装していることを通知しなければならないことに留意してください。
		///   コンテキスト オブジェクトを取得できない場合や、
		///   追加情報が不要な場合は、この型コンバーターが使用できない可能性があります。
		///   コンテキストによって提供される追加情報はすべてオプションです。
		///   唯一必須のプロパティは PropertyDescriptor を返す Instance プロパティです。
		///   引数 <paramref name="destType" /> に基づく変換は保証されています。
		///   変換が成功するかどうかは、<paramref name="srcType" /> の値によって決まります。
		/// </param>
		/// <param name="srcType">
		///   <see cref="T:System.Type" />。この型コンバータクラスは、値がこの型であるオブジェクトを変換できるかどうかを判断します。
		/// </param>
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type srcType) {
			// Only strings are accepted, matching ConvertFrom, which casts the value to string
			// without checking.
			return srcType == typeof(string);
		}

		/// <summary>
		/// 指定する値を指定する型へ変換します。
		/// </summary>
		/// <returns>変換の実行に成功した場合は、変換先の値、それ以外の場合は、null。</returns>
		/// <param name="context">
		///   <see cref="T:System.ComponentModel.ITypeDescriptorContext" />.this 
		///   コンバーターの <see cref="P:System.ComponentModel.MemberDescriptor.Name" /> 属性が示すプロパティの場所を指定します。
		///   このパラメーターは、コンバーターのオブジェクトを指定します。
		///   通常、さらにコンテキスト情報を提供するプロパティ プロバイダーは Component.Site をオブジェクトのコンテキストから取得し、
		///   さらに <see cref="T:System.ComponentModel.IContainer" /> を取得して、
		///   最後に <see cref="M:System.ComponentModel.IContainer.GetService(System.Type)" /> を呼び出してこのメソッドに供給されるオブジェクトを取得します。
		///   ただし、プロパティの値を置き換えると、オブジェクトは
		///   <see cref="M:System.ComponentModel.Design.IComponentChangeService.OnComponentChanged(System.Object,System.ComponentModel.MemberDescriptor,System.Object,System.Object)" /> 
		///   を呼び出し、オブジェクトが
		///   <see cref="T:System.ComponentModel.Design.IComponentChangeService" />
		///   を実装していることを通知しなければならないことに留意してください。
		///   コンテキスト オブジェクトを取得できない場合や、
		///   追加情報が不要な場合は、この型コンバーターが使用できない可能性があります。
		///   コンテキストによって提供される追加情報はすべてオプションです。
		///   唯一必須のプロパティは <see cref="P:System.ComponentModel.ITypeDescriptorContext.Instance" /> プロパティです。
		///   このプロパティは <see cref="T:System.ComponentModel.PropertyDescriptor" /> を返します。
		/// </param>
		/// <param name="culture">
		///   <see cref="T:System.Globalization.CultureInfo" />。
		///   このパラメーターは、カルチャ固有情報がその変換において適用されることを表します。
		/// </param>
		/// <param name="value">変換するオブジェクト。</param>
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) {
			// Display names are matched exactly and case-sensitively; if two members share a
			// display name, the first field returned wins.
			foreach (FieldInfo fi in this.enumType.GetFields()) {
				EnumDisplayAttribute attr = Attribute.GetCustomAttribute(fi, typeof(EnumDisplayAttribute)) as EnumDisplayAttribute;
				if (attr == null) {
					continue;
				}
				if ((string) value != attr.DisplayName) {
					continue;
				}
				// Parsing by field name rather than reading the field value keeps the result typed
				// as the enum.
				return Enum.Parse(this.enumType, fi.Name);
			}
			// With no matching display name the text is parsed as a member name or number, so an
			// unknown string throws instead of returning null.
			return Enum.Parse(this.enumType, (string) value);
		}    
	}
}
