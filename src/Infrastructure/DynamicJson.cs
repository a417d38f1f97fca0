/*
 * Lets parsed JSON be read with dynamic member and index syntax. Parse wraps the root, and every
 * member or element access goes back through Wrap, so nested objects and arrays stay wrapped while
 * leaf values become plain CLR values.
 */
using System.Dynamic;
using System.Json;
using System.Linq;

namespace PixelDL.Infrastructure
{
    /// <summary>
    /// JSONをdynamicで扱うためのラッパー。
    /// オブジェクトと配列はラッパーのまま、文字列や数値などの値はそのまま返す。
    /// </summary>
    internal class DynamicJson : DynamicObject
    {
        private readonly JsonValue _value;

        private DynamicJson(JsonValue value)
        {
            this._value = value;
        }

        /// <summary>
        /// JSON文字列を解析する
        /// </summary>
        public static dynamic Parse(string json) => Wrap(JsonValue.Parse(json));

        /// <summary>
        /// Every JSON number comes back as double, so an integer such as 3 must be cast by the
        /// caller; a null JsonValue maps to null.
        /// </summary>
        private static object Wrap(JsonValue value)
        {
            switch (value?.JsonType)
            {
                case null:
                    return null;
                case JsonType.String:
                    return (string)value;
                case JsonType.Number:
                    return (double)value;
                case JsonType.Boolean:
                    return (bool)value;
                default:
                    return new DynamicJson(value);
            }
        }

        /// <summary>
        /// オブジェクトが指定した名前の値を持つか
        /// </summary>
        public bool IsDefined(string name) => (this._value as JsonObject)?.ContainsKey(name) == true;

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = null;
            // Returning false for an absent name makes the dynamic binder throw, so callers check
            // IsDefined before reading optional members.
            if (!this.IsDefined(binder.Name))
            {
                return false;
            }
            result = Wrap(this._value[binder.Name]);
            return true;
        }

        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            var index = indexes[0];
            // An int index reads an array element; any other index is cast to string for an object
            // key, so other index types throw.
            result = Wrap(index is int ? this._value[(int)index] : this._value[(string)index]);
            return true;
        }

        /// <summary>
        /// 配列を object[] (dynamic[]) に変換する
        /// </summary>
        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            var array = this._value as JsonArray;
            // Only a cast from an array to object[] succeeds; every other conversion returns
            // false, and the binder reports it as failed.
            result = binder.Type == typeof(object[]) && array != null ? array.Select(Wrap).ToArray() : null;
            return result != null;
        }
    }
}
