/*
 * Holds the result of an HTTP call and reads values out of its JSON body. parseJson stores the raw
 * text, deserializes it with Json.NET and checks the body's "code" field; any code other than 200
 * appends the body's "msg" to error_info. The getters walk dotted key paths into the parsed object
 * and return a fallback value instead of throwing.
 */
using Newtonsoft.Json;
using System;
using System.Linq;

namespace norveren
{
    public class ResponseData
    {
        /// <summary>
        /// These defaults describe a successful, empty response until parseJson or the caller
        /// changes them.
        /// </summary>
        public ResponseData() {
            this.isError = false;
            this.error_info = "";
            this.response = "";
            this.statusCode = 200;
            this.jsonObj = null;
        }
        /// <summary>
        /// 获取的值
        /// </summary>
        public string response { get; set; }
        /// <summary>
        /// json对象
        /// </summary>
        public dynamic jsonObj { get; set; }

        /// <summary>
        /// 是否出错
        /// </summary>
        public bool isError { get; set; }


        /// <summary>
        /// 错误信息
        /// </summary>
        public string error_info { get; set; }

        /// <summary>
        /// 状态码
        /// </summary>
        public Int32 statusCode { get; set; }

        /// <summary>
        /// 解析JSON
        /// </summary>
        public void parseJson(String response)
        {
            this.response = response;
            jsonObj = JsonConvert.DeserializeObject(response);
            // isOK replaces the default statusCode with the body's code, so after parsing
            // statusCode reflects the JSON.
            if (!isOK())
            {
                this.error_info = this.error_info + ",API信息：" + getString("msg");
            }
        }

        /// <summary>
        /// 通过key获取对应的值
        /// </summary>
        public string getString(string key)
        {
            try
            {
                // A dotted key walks nested objects: "data.name" reads jsonObj["data"]["name"].
                // Any exception, such as indexing into a missing level or converting a non-string
                // result, returns null.
                if (key.Contains("."))
                {
                    string[] keys = key.Split('.');
                    dynamic result = jsonObj;
                    foreach (string key2 in keys)
                    {
                        result = result[key2];
                    }
                    return result;
                }
                else
                {
                    return jsonObj[key];
                }
            }
            catch (Exception)
            {
                return null;
            }

        }

        public int getInt(string key)
        {
            try
            {
                // Uses the same path walk as getString; if the lookup or the conversion to int
                // throws, callers get -9999999.
                if (key.Contains(".")) {
                    string[] keys = key.Split('.');
                    dynamic result = jsonObj;
                    foreach (string key2 in keys)
                    {
                        result = result[key2];
                    }
                    return result;
                }
                else
                {
                    return jsonObj[key];
                }
            }
            catch (Exception)
            {
                return -9999999;
            }
        }

        /// <summary>
        /// 通过key获取对应的动态类型
        /// </summary>
        public void getDynamicNotNull(string key, Action<dynamic> action)
        {
            var t = getDynamic(key);
            // The action runs only for a non-null value, so missing keys are skipped without
            // notice.
            if (t != null) { action?.Invoke(t); }
        }

        /// <summary>
        /// 通过key获取对应的动态类型
        /// </summary>
        public dynamic getDynamic(string key)
        {
            try
            {
                if (key.Contains("."))
                {
                    string[] keys = key.Split('.');
                    dynamic result = jsonObj;
                    foreach (string key2 in keys)
                    {
                        result = result[key2];
                    }
                    return result;
                }
                else
                {
                    return jsonObj[key];
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 判断请求是否成功
        /// </summary>
        public bool isOK()
        {
            // A missing or unreadable code yields -9999999 from getInt, so such a response counts
            // as failed.
            statusCode = getInt("code");
            return this.statusCode == 200;
        }
    }
}
