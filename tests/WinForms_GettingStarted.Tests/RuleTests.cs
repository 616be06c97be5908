/*
 * Unit tests that call invoice validation, log writing, asset path resolution, JSON conversion,
 * query parsing, JSON formatting and a request-intercept schema handler directly, then check what
 * they return, throw or write. The log and asset tests touch real files in a temporary folder and
 * under the test binaries' directory. The Answer helper drives a schema handler the way a browser
 * would: Open first, then GetResponseHeaders, then repeated Read calls. It joins the chunks back
 * into one JSON body for assertions.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using CefSharp;
using CefSharp.RequestIntercept.Schema;
using CefSharp.RequestIntercept.Schema.Impl;
using CefSharp.RequestIntercept.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WinForms_GettingStarted.Services;
using Xunit;

namespace WinForms_GettingStarted.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Each row gives carrier type, carrier value, donate code, business number and the
        /// expected Validate result, where null means the input is accepted.
        /// </summary>
        [Theory]
        [InlineData(1, "/AB12.+-", null, "12345678", null)]
        [InlineData(1, null, null, null, "手機條碼載具必填 CarrierValue")]
        [InlineData(1, "/ab12345", null, null, "手機條碼格式錯誤（/ 開頭共 8 碼，大寫英數與 .-+）")]
        [InlineData(1, "/AB12345", null, null, null)]
        [InlineData(2, null, null, null, "自然人憑證載具必填 CarrierValue")]
        [InlineData(2, "AB1234567890123", null, null, "自然人憑證格式錯誤（2 碼大寫英文 + 14 碼數字）")]
        [InlineData(2, "AB12345678901234", null, null, null)]
        [InlineData(3, null, null, null, "捐贈發票必填 DonateOrganizationCode")]
        [InlineData(3, null, " 919", null, "捐贈碼不在白名單內（5288/8585/8957282/919）")]
        [InlineData(3, null, "8957282", null, null)]
        [InlineData(0, null, null, null, "CarrierType 僅接受 1/2/3")]
        [InlineData(null, null, null, "12345678", null)]
        public void InvoiceInfo_Validate(int? carrierType, string carrierValue, string donateCode, string businessNumber, string error)
        {
            var info = new JsHandler.InvoiceInfo { CarrierType = carrierType, CarrierValue = carrierValue, DonateOrganizationCode = donateCode, BusinessNumber = businessNumber };
            // Rows that set both a carrier type and a business number expect the mutual-exclusion
            // message, not their own error column. For example, the first row (type 1 with
            // "12345678") expects that message even though its column is null.
            string expected = carrierType != null && businessNumber != null
                ? "CarrierType 與 BusinessNumber/CompanyTitle 互斥，個人發票與公司發票擇一"
                : error;
            Assert.Equal(expected, info.Validate());
        }

        [Fact]
        public void LoggerService_WriteBatch_TrimsAtASnapshotLine_AndRefusesAnOversizeBatch()
        {
            // The GUID-named directory keeps runs apart, and the test never creates it, so
            // WriteBatch has to.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "log.jsonl");
            const string start = "{\"Kind\":\"Snapshot\",";
            // Each entry is 14 + 1000000 + 2 = 1000016 bytes, so a batch of one snapshot line and
            // two entries is about 2000060 bytes. Two batches fit under the 5242880-byte cap, but
            // three (about 6000180) do not.
            string entry = "{\"Sequence\":1," + new string('x', 1000000) + "}\n";
            LoggerService.WriteBatch(path, start + "\"n\":1}\n" + entry + entry, start);
            LoggerService.WriteBatch(path, start + "\"n\":2}\n" + entry + entry, start);
            // After two batches the file still begins with the first snapshot, so nothing is
            // trimmed while the total stays under the cap.
            Assert.StartsWith(start + "\"n\":1}", File.ReadAllText(path));

            // The next batch leaves no room for the first snapshot's whole tail: it is cut at the second one.
            LoggerService.WriteBatch(path, start + "\"n\":3}\n" + entry + entry, start);
            string text = File.ReadAllText(path);
            Assert.StartsWith(start + "\"n\":2}", text);
            Assert.EndsWith(start + "\"n\":3}\n" + entry + entry, text);
            Assert.True(new FileInfo(path).Length <= 5242880);

            // One batch of 5242881 bytes exceeds the cap even against an empty file, so it is
            // refused with an exception.
            Assert.Throws<InvalidOperationException>(() => LoggerService.WriteBatch(path, new string('y', 5242881), start));
            // The refused write must leave the earlier contents unchanged and leave no .tmp file
            // in the log directory.
            Assert.Equal(text, File.ReadAllText(path));
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path), "*.tmp"));
        }

        [Fact]
        public void MachinePublicAssetsService_ResolvesAnExistingFile_RefusesVersionQueriesAndDotDot()
        {
            // The relative Resource paths below resolve against the test binaries' directory.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Directory.CreateDirectory(Path.Combine("Resource", "assets", "img"));
            // The file name contains a space, so the %20 in the request URLs must be decoded to
            // find it.
            File.WriteAllText(Path.Combine("Resource", "assets", "img", "a b.png"), "");

            // The URL says "Assets" and the prefix uses backslashes, yet the file resolves, and a
            // plain x=1 query does not stop it.
            string local = MachinePublicAssetsService.ResolveLocalFile("http://h/app/Assets/img/a%20b.png?x=1", "\\assets\\img\\");
            Assert.EndsWith("Resource\\assets\\img\\a b.png", local);
            // A V query parameter makes the resolver return null even though the file exists.
            Assert.Null(MachinePublicAssetsService.ResolveLocalFile("http://h/app/assets/img/a%20b.png?V=3", "assets/img"));
            // An encoded ".." segment is refused instead of climbing out of the asset folder.
            Assert.Null(MachinePublicAssetsService.ResolveLocalFile("http://h/app/assets/img/%2E%2E/a%20b.png", "assets/img"));
            Assert.Null(MachinePublicAssetsService.ResolveLocalFile("http://h/app/assets/img/missing.png", "assets/img"));
            // A path outside the given prefix returns null.
            Assert.Null(MachinePublicAssetsService.ResolveLocalFile("http://h/app/other/a%20b.png", "assets/img"));
        }

        [Fact]
        public void SingleOrArrayConverter_ReadsASingleObjectArrayOrNull()
        {
            // "space" is a lone object, "tie" is an array and "banker" is null, which covers the
            // three shapes the converter reads.
            var positions = JsonConvert.DeserializeObject<gamePosition>("{\"space\":{\"x\":1,\"y\":2},\"tie\":[{\"x\":3,\"y\":4},{\"x\":5,\"y\":6}],\"banker\":null}");
            Assert.Equal(2, positions.space.Single().y);
            Assert.Equal(new[] { 3, 5 }, positions.tie.Select(p => p.x));
            Assert.Null(positions.banker);
            // The converter only reads; writing throws NotSupportedException.
            Assert.Throws<NotSupportedException>(() => new SingleOrArrayConverter<position>().WriteJson(null, null, null));
        }

        [Fact]
        public void WebUtil_Parse_SplitsAtTheFirstEquals_DecodesAndDropsItemsWithoutOne()
        {
            // "a=b=c" is split only at its first '=', and "flag" has no '=' so it is dropped.
            NameValueCollection query = new Uri("http://h/p?a=b=c&flag&k=1&k=%E4%BD%A0+x").Parse();
            Assert.Equal("b=c", query["a"]);
            Assert.Null(query["flag"]);
            // The second k replaces the first instead of being joined with it, and '+' decodes to
            // a space.
            Assert.Equal("你 x", query["k"]);
            Assert.Empty(new Uri("http://h/p").Parse());
        }

        [Fact]
        public void JsonUtil_FormatJsonString_IndentsWithFourSpaces()
        {
            Assert.Equal("{\n    \"a\": [\n        1\n    ]\n}", JsonUtil.FormatJsonString("{\"a\":[1]}").Replace("\r\n", "\n"));
            // Null input gives an empty string, while the JSON literal null is returned as "null".
            Assert.Equal("", JsonUtil.FormatJsonString(null));
            Assert.Equal("null", JsonUtil.FormatJsonString("null"));
            Assert.ThrowsAny<JsonException>(() => JsonUtil.FormatJsonString("{\"a\":"));
        }

        /// <summary>
        /// A minimal IRequest with settable properties, where the tests set only Url.
        /// </summary>
        private sealed class Request : IRequest
        {
            public string Url { get; set; }
            public TransitionType TransitionType { get; set; }
            public NameValueCollection Headers { get; set; }
        }

        /// <summary>
        /// Asserts the request was handled and returns the parsed body. It also checks that the
        /// header-reported length equals the bytes actually streamed.
        /// </summary>
        private static JObject Answer(SchemaHandler handler, string url)
        {
            handler.Open(new Request { Url = url }, out bool handled, null);
            Assert.True(handled);
            handler.GetResponseHeaders(null, out long length, out string redirect);
            var body = new MemoryStream();
            // The 8-byte buffer forces many Read calls, and its position is reset each round so
            // each chunk is written from offset 0.
            var buffer = new MemoryStream(new byte[8]);
            while (true)
            {
                buffer.Position = 0;
                // A false return ends the body, and read is the number of bytes filled in this
                // round.
                if (!handler.Read(buffer, out int read, null)) break;
                body.Write(buffer.ToArray(), 0, read);
            }
            Assert.Equal(length, body.Length);
            return JObject.Parse(Encoding.UTF8.GetString(body.ToArray()));
        }

        [Fact]
        public void ParamTranslate_AnswersTheQueryWithTheResponseEnvelope()
        {
            JObject hello = Answer(new ParamTranslateSchemaHandler(), "http://x/?paramName=Hello");
            Assert.Equal("ParamTranslate", (string)hello["schemaName"]);
            Assert.Equal("0", (string)hello["statusCode"]);
            Assert.Equal("你好", (string)hello["data"]);

            // Lowercase "hello" is unknown, which shows the lookup is case-sensitive. The envelope
            // then carries -1, a message and null data.
            JObject unknown = Answer(new ParamTranslateSchemaHandler(), "http://x/?paramName=hello");
            Assert.Equal("-1", (string)unknown["statusCode"]);
            Assert.Equal("Unknown Param Name: hello", (string)unknown["message"]);
            Assert.Equal(JTokenType.Null, unknown["data"].Type);

            var aborted = new ParamTranslateSchemaHandler();
            // Setting Abort in AfterGetResponseData for this value turns an otherwise successful
            // lookup into status -1.
            aborted.AfterGetResponseData += (s, e) => e.Abort = e.ResponseData == "世界";
            Assert.Equal("-1", (string)Answer(aborted, "http://x/?paramName=World")["statusCode"]);
        }
    }
}
