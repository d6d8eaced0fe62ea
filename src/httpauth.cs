/*
 * Logs an account in over HTTP in two form-encoded POST rounds and can keep a device-bound proof
 * of the login on disk. CheckAuth validates the input and calls RequestHashCode for a per-account
 * hash and a session id. It then combines the password, that hash, the session id and a
 * minute-based time value into one hash and posts it in exchange for a token. On request,
 * SaveLocalAuthFile writes the account, token and a machine-bound SHA-1 to LocalEvidence.json,
 * which CheckLocalAuthFile later reads back and checks through MachineCode. Failures are reported
 * to callers as an ErrorStatus plus a message in the result objects rather than thrown.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DotASellAuth
{
    public class HttpAuth
    {
        /// <summary>
        /// Shape of LocalEvidence.json. The JsonProperty names are the keys SaveLocalAuthFile
        /// writes and CheckLocalAuthFile reads, so renaming them makes files already on disk
        /// unreadable.
        /// </summary>
        internal class LocalEvidence
        {
            [JsonProperty("account")]
            public string account = "";
            [JsonProperty("token")]
            public string token = "";
            [JsonProperty("cryptograph")]
            public string cryptograph = "";
        }
        private const string gethashURL = "https://auth.example/auther/gethash.php";
        private const string authURL = "https://auth.example/auther/auth.php";
        /// <summary>
        /// 去服务器申请哈希值
        /// </summary>
        /// <param name="UserName"></param>
        /// <returns></returns>
        HashResponed RequestHashCode(string UserName)
        {
            // The defaults mark failure, and each return path below overwrites the status.
            var result = new HashResponed() { HashCode = "", IsSuccess = false, ErorrStatu = ErrorStatus.UnknownError };
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(gethashURL);
                request.Timeout = 15000;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                Stream newStream = request.GetRequestStream();
                StreamWriter writeItems = new StreamWriter(newStream);

                // Whole minutes since the Unix epoch: 1,700,000,000 s / 60 gives 28,333,333 by
                // integer division. Its decimal text is prefixed to the account name and SHA-1
                // hashed into uppercase hex, so the value changes once a minute.
                var token = Tiks.ConvertDateTimeInt();
                token /= 60;
                var tokencry = Tiks.Sha1Ss2s(token.ToString() + UserName);

                // The values are concatenated without URL encoding. The token is hex, and on the
                // CheckAuth path the regex limits the account to letters and digits, neither of
                // which needs escaping.
                string needPostItems = "account=" + UserName + "&token=" + tokencry;
                writeItems.Write(needPostItems);

                // Closing the writer flushes the body before GetResponse sends the request.
                writeItems.Close();
                newStream.Close();

                Stream myResponseStream = request.GetResponse().GetResponseStream();
                StreamReader allMyResponseStream = new StreamReader(myResponseStream, Encoding.GetEncoding("utf-8"));

                string retString = allMyResponseStream.ReadToEnd();
                allMyResponseStream.Close();
                myResponseStream.Close();

                // Text that is not JSON throws here and is caught by the outer handler as
                // RemoteSeverError.
                var jsonme = JObject.Parse(retString);
                try
                {
                    // A missing key, or an error string that is not an ErrorStatus member name,
                    // throws and lands in the inner catch as LocalAppError. A matching name such
                    // as NoSuchUser becomes that status.
                    if (!jsonme["success"].ToObject<Boolean>())
                    {
                        result.ErorrStatu = (ErrorStatus)Enum.Parse(typeof(ErrorStatus), jsonme["error"].ToString());
                        result.ErorrMsg = jsonme["error"].ToString();
                        result.IsSuccess = false;
                        return result;
                    }
                    // CheckAuth needs both the session id and the per-account hash for the second
                    // request.
                    result.IsSuccess = true;
                    result.SessionID = jsonme["sessionid"].ToString();
                    result.HashCode = jsonme["dbhash"].ToString();
                    result.ErorrStatu = ErrorStatus.Successfully;
                    return result;
                }
                catch(Exception ee)
                {
                    result.IsSuccess = false;
                    result.ErorrStatu = ErrorStatus.LocalAppError;
                    result.ErorrMsg = ee.Message;
                    return result;
                }
            }
            catch(Exception e)
            {
                // Network failures, the 15 s timeout, HTTP error statuses raised by GetResponse
                // and unparsable replies all end here.
                result.IsSuccess = false;
                result.ErorrStatu = ErrorStatus.RemoteSeverError;
                result.ErorrMsg = e.Message;
                return result;
            }
            
        }


        /// <summary>
        /// Returns IsSuccess true with the server token only when both requests succeed and, if
        /// savetolocal is set, the evidence file is written. Otherwise ErorrStatu and ErorrMsg say
        /// which step failed.
        /// </summary>
        public LogonResponed CheckAuth(string account, string password, bool savetolocal = false)
        {
            LogonResponed logresult = new LogonResponed() { token = "", IsSuccess = false, ErorrStatu = ErrorStatus.UnknownError, ErorrMsg = "" };
            // Account and password must both be non-empty runs of ASCII letters or digits. The
            // character check runs before the length check, so "ab!" reports the character error
            // rather than the length error.
            var regmes = new Regex("^[A-Za-z0-9]+$", RegexOptions.IgnoreCase);
            if (!regmes.Match(account).Success)
            {
                // Bad account input is reported as InactivedUser and bad passwords as
                // InvalidPassword.
                logresult.ErorrStatu = ErrorStatus.InactivedUser;
                logresult.ErorrMsg = "Account can be only spelt with numbers and letters";
                return logresult;
            }
            if (!regmes.Match(password).Success)
            {
                logresult.ErorrStatu = ErrorStatus.InvalidPassword;
                logresult.ErorrMsg = "Password can be only spelt with numbers and letters";
                return logresult;
            }
            //长度限制
            if (account.Length < 3)
            {
                logresult.ErorrStatu = ErrorStatus.InactivedUser;
                logresult.ErorrMsg = "Length of the account should not be less than 3 bytes" ;
                return logresult;
            }
            // Length counts characters, and the character check makes each one a single UTF-8
            // byte. For example, "abc123" (6) fails and "abcde12345" (10) passes.
            if (password.Length < 10)
            {
                logresult.ErorrStatu = ErrorStatus.InvalidPassword;
                logresult.ErorrMsg = "Length of the password should not be less than 10 bytes";
                return logresult;
            }

            try
            {
                // Errors from the first round are passed through unchanged, including
                // LocalAppError when its reply had unexpected content.
                HashResponed hashresult = RequestHashCode(account);
                if (!hashresult.IsSuccess)
                {
                    logresult.ErorrStatu = hashresult.ErorrStatu;
                    logresult.ErorrMsg = hashresult.ErorrMsg;
                    return logresult;
                }
                // This is the same minute counter RequestHashCode computes, so the two differ if a
                // minute boundary falls between the calls. Here the SHA-1 hex is lowercased before
                // use.
                var token = Tiks.ConvertDateTimeInt();
                token /= 60;
                var tokencry = Tiks.Sha1Ss2s(token.ToString() + account).ToLower();
                
                var hashcode = hashresult.HashCode;
                var sessionid = hashresult.SessionID.ToLower();

                // The password is salted with the server's hash through MD5 (32 hex chars,
                // lowercased). Then the token hash, the password hash and the session id are
                // joined in that order and SHA-1 hashed, so changing the order or the case changes
                // the result.
                var pscry = Tiks.MD5s2s(password + hashcode).ToLower();
                var confusedhash = Tiks.Sha1Ss2s(tokencry + pscry + sessionid);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(authURL);
                request.Timeout = 15000;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                Stream newStream = request.GetRequestStream();
                StreamWriter writeItems = new StreamWriter(newStream);

                // The password itself is not sent, only the derived hash and the session id from
                // the first round.
                string needPostItems = "account=" + account + "&confusedhash=" + confusedhash + "&sessionid=" + sessionid;
                writeItems.Write(needPostItems);

                writeItems.Close();
                newStream.Close();

                Stream myResponseStream = request.GetResponse().GetResponseStream();
                StreamReader allMyResponseStream = new StreamReader(myResponseStream, Encoding.GetEncoding("utf-8"));

                string retString = allMyResponseStream.ReadToEnd();
                allMyResponseStream.Close();
                myResponseStream.Close();

                var jsonme = JObject.Parse(retString);
                if(jsonme["success"].ToObject<Boolean>())
                {
                    logresult.ErorrStatu = ErrorStatus.Successfully;
                    logresult.ErorrMsg = "";
                    logresult.IsSuccess = true;
                    logresult.token = jsonme["token"].ToString();
                    // With savetolocal set, a failed write flips the result to LocalAppError, but
                    // logresult.token still holds the server token.
                    if(savetolocal&&(!SaveLocalAuthFile(account, logresult.token)))
                    {
                        logresult.IsSuccess = false;
                        logresult.ErorrStatu = ErrorStatus.LocalAppError;
                        logresult.ErorrMsg = "Couldn't save a local evidence file";
                    }
                    return logresult;

                }
                // An error name outside ErrorStatus throws here and is reported by the catch below
                // as RemoteSeverError.
                logresult.ErorrStatu = (ErrorStatus)Enum.Parse(typeof(ErrorStatus), jsonme["error"].ToString());
                logresult.ErorrMsg = jsonme["error"].ToString();
                logresult.IsSuccess = false;
                return logresult;
            }
            catch(Exception e)
            {
                logresult.ErorrStatu = ErrorStatus.RemoteSeverError;
                logresult.ErorrMsg = e.Message;
                logresult.IsSuccess = false;
            }
            return logresult;

        }

        /// <summary>
        /// Writes LocalEvidence.json in the current working directory, replacing any earlier file.
        /// The cryptograph is SHA-1 over the machine code, the lowercased account and the
        /// lowercased token, the same formula MachineCode.CheckEvidence recomputes. Any failure,
        /// including a WMI error inside GetMachineCode, returns false instead of throwing.
        /// </summary>
        bool SaveLocalAuthFile(string Iaccount,string Itoken)
        {
            try
            {
                var mcode = new MachineCode();
                var cryptograph = Tiks.Sha1Ss2s(mcode.GetMachineCode() + Iaccount.ToLower() + Itoken.ToLower());
                LocalEvidence localdata = new LocalEvidence() { account = Iaccount , token = Itoken , cryptograph = cryptograph };
                var jsonstr = JsonConvert.SerializeObject(localdata);
                File.WriteAllText("LocalEvidence.json", jsonstr);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 检查本地是否存在登陆凭据(仅供检查设备是否是本设备而非账户是否在线)
        /// </summary>
        /// <returns>返回是否成功，也可能是登陆过期</returns>
        public bool CheckLocalAuthFile()
        {
            // A missing file, invalid JSON, an empty file (which deserialises to null) or a
            // machine code mismatch all give false.
            try
            {
                if (File.Exists("LocalEvidence.json"))
                {
                    var localtxt = File.ReadAllText("LocalEvidence.json");
                    var localdata = JsonConvert.DeserializeObject<LocalEvidence>(localtxt);
                    var mcode = new MachineCode();
                    return mcode.CheckEvidence(localdata.account, localdata.token, localdata.cryptograph);
                }
                return false;
            }
            catch
            {
                return false;
            }

        }

    }

    /// <summary>
    /// 登陆状态返回类
    /// </summary>
    public class LogonResponed
    {
        public Boolean IsSuccess;
        public ErrorStatus ErorrStatu;
        /// <summary>
        /// The token holds the server-issued token. ErorrMsg holds the server's error name, a
        /// validation text or an exception message.
        /// </summary>
        public string token = "";
        public string ErorrMsg = "";
    }

    /// <summary>
    /// 内部使用，不提供外部访问
    /// </summary>
    class HashResponed
    {

        public Boolean IsSuccess;
        public ErrorStatus ErorrStatu;
        /// <summary>
        /// HashCode and SessionID come from the server's dbhash and sessionid fields and are set
        /// only on success.
        /// </summary>
        public string HashCode = "";
        public string ErorrMsg = "";
        public string SessionID = "";


    }

    /// <summary>
    /// RequestHashCode and CheckAuth map the server's error string onto these member names with a
    /// case-sensitive Enum.Parse, so the names must match that text exactly.
    /// </summary>
    public enum ErrorStatus
    {
        UnknownError, NoSuchUser, InactivedUser, BannedUser, InvalidPassword, DBErrorResultStore, DBErrorBadSentence, LocalAppError ,
        RemoteSeverError , NullAccount , NullToken , Successfully
    }
}
