/*
 * Builds and posts the bill-deposit request and reports results to the embedded web page.
 * SendBillDeposit reads the transaction key, tokens, nonce and invoice data from form1. It
 * encrypts the amount and promotion code and adds a hardware id computed from the stored nonce
 * when one can be computed. It then classifies the HTTP result into a BillCreateOutcome and stores
 * any new nonce from the response back on form1 for the next call. NotifyMessageToFrontend passes
 * a decision to the page's JavaScript handler.
 */
using System;
using System.Threading.Tasks;
using CefSharp;
using Newtonsoft.Json;
using WinForms_GettingStarted.Util;

namespace WinForms_GettingStarted
{
    public class BillDepositService
    {
        /// <summary>
        /// Shared form state: SendBillDeposit both reads from it and writes machineNonce back to
        /// it, and the webview comes from it too.
        /// </summary>
        private Form1 form1;
        public BillDepositService(Form1 initform1) {
            form1 = initform1;
        }

        /// <summary>
        /// 呼叫 deposit service 的 BillCreate 發送 API
        /// </summary>
        /// <param name="amount">入帳金額</param>
        /// <param name="promotionCode">優惠券編號</param>
        /// <returns>BillCreateOutcome</returns>
        public async Task<BillCreateOutcome> SendBillDeposit(int amount, string promotionCode, string localTxId)
        {
            // With no key, no request is sent, and the outcome has StatusCode 0 with only
            // PreconditionFailed set.
            if (string.IsNullOrEmpty(form1.transactionKey))
            {
                // 沒 key 視為前置條件失敗，不送出請求
                return new BillCreateOutcome
                {
                    PreconditionFailed = true,
                    Detail = "尚未取得交易金鑰，請等待機台連線",
                };
            }

            var memberToken = form1.memberToken;
            var shareAccountToken = form1.shareAccountToken;
            // The amount is encrypted as its decimal string; for example, 500 becomes "500" before
            // encryption.
            string aesAmt = AESUtil.AESEncrypt(amount.ToString(), form1.transactionKey);
            string aesPromo = AESUtil.AESEncrypt(promotionCode, form1.transactionKey);

            // 送 machineNonce 計算 hwid
            var machineNonce = form1.machineNonce;
            string hwidForThisRequest = null;
            // With no nonce, or when the native library is missing or built for the wrong
            // architecture, hwid stays null and the request is sent without an hwid field. Other
            // exceptions propagate to the caller.
            if (!string.IsNullOrEmpty(machineNonce))
            {
                try
                {
                    hwidForThisRequest = HardwareIdNative.ComputeHwid(machineNonce);
                }
                catch (DllNotFoundException)
                {
                    hwidForThisRequest = null;
                }
                catch (BadImageFormatException)
                {
                    hwidForThisRequest = null;
                }
            }
            object payload;
            var inv = form1.invoiceInfo;
            bool invEnabled = Program._enabledInvoice;   // enabledInvoice + nonce + hwid 模式
            if (hwidForThisRequest != null)
            {
                payload = new
                {
                    memberToken,
                    amount = aesAmt,
                    promotionCode = aesPromo,
                    localTransactionId = localTxId,
                    hwid = hwidForThisRequest,
                    enabledInvoice = invEnabled,
                    carrierType = inv?.CarrierType,
                    carrierValue = inv?.CarrierValue,
                    donateOrganizationCode = inv?.DonateOrganizationCode,
                    businessNumber = inv?.BusinessNumber,
                    companyTitle = inv?.CompanyTitle,
                    email = inv?.Email,
                };
            }
            else
            {
                // The same fields as above, without hwid.
                payload = new
                {
                    memberToken,
                    amount = aesAmt,
                    promotionCode = aesPromo,
                    localTransactionId = localTxId,
                    enabledInvoice = invEnabled,
                    carrierType = inv?.CarrierType,
                    carrierValue = inv?.CarrierValue,
                    donateOrganizationCode = inv?.DonateOrganizationCode,
                    businessNumber = inv?.BusinessNumber,
                    companyTitle = inv?.CompanyTitle,
                    email = inv?.Email,
                };
            }
            var httpResult = await HttpUtil.PostJsonWithStatusAsync(
                AppGlobals.InitSettingObj.apiUrl + "/gc/deposit/BillCreate",
                payload,
                shareAccountToken,
                "1.9.0"
            );

            if (httpResult.IsTransportError)
            {
                return new BillCreateOutcome
                {
                    StatusCode = 0,
                    IsTransportError = true,
                    Detail = httpResult.ErrorMessage,
                };
            }

            // A status outside 200–299 is returned with Response null and no Detail, so callers
            // must check StatusCode themselves.
            var outcome = new BillCreateOutcome { StatusCode = httpResult.StatusCode };
            if (httpResult.StatusCode >= 200 && httpResult.StatusCode <= 299)
            {
                JsHandler.CommonResponse resp;
                try
                {
                    resp = JsonConvert.DeserializeObject<JsHandler.CommonResponse>(httpResult.Body);
                }
                catch (Exception ex)
                {
                    outcome.ParseFailed = true;
                    outcome.Detail = "回應解析失敗：" + ex.Message;
                    return outcome;
                }
                if (resp == null)
                {
                    outcome.ParseFailed = true;
                    outcome.Detail = "回應解析為 null";
                    return outcome;
                }
                // The nonce in the response replaces the stored one, so the next request computes
                // its hwid from the new nonce.
                if (resp.Content != null && !string.IsNullOrEmpty(resp.Content.Nonce))
                {
                    form1.machineNonce = resp.Content.Nonce;
                }
                outcome.Response = resp;
            }
            return outcome;
        }
        public void NotifyMessageToFrontend(string localTxId, int amount, string apiState, string apiMessage, string showMessage)
        {
            var payload = new
            {
                showMessage = showMessage,
                amount = amount,
                apiState = apiState,     // accepted | rejected | unknown
                apiMessage = apiMessage,
                localTxId = localTxId,
            };

            var json = JsonConvert.SerializeObject(payload);

            // The JSON is embedded as an object literal in the call to the page's handler
            // function.
            var script = "window.handleBillChangerMachine(" + json + ");";

            // The script result is not awaited, so failures on the page side are not seen here.
            form1.webview.ExecuteScriptAsync(script);
        }
    }
}
