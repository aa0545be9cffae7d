using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace Ets2Wheel
{
    // 读服务返回的 JSON。解析交给框架自带的 JavaScriptSerializer；缺的键给 "" / 0 / 空列表。
    internal static class Json
    {
        public static object Parse(string text) {
            return new JavaScriptSerializer().DeserializeObject(text);
        }

        public static IDictionary<string, object> Obj(object o) {
            return o as IDictionary<string, object>;
        }

        private static object Get(object o, string key) {
            IDictionary<string, object> d = Obj(o);
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        public static object[] Arr(object o, string key) {
            object v = Get(o, key);
            if (v is object[]) return (object[])v;
            ArrayList list = v as ArrayList;
            return list != null ? list.ToArray() : new object[0];
        }

        public static string GetString(object o, string key) {
            object v = Get(o, key);
            if (v == null) return "";
            if (v is string) return (string)v;
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static double GetNumber(object o, string key) {
            object v = Get(o, key);
            if (v is bool) return (bool)v ? 1 : 0;
            if (v is int || v is long || v is decimal || v is double) return Convert.ToDouble(v, CultureInfo.InvariantCulture);
            double d;
            if (v is string && double.TryParse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            return 0;
        }
    }
}
