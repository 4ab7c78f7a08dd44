/*
 * Fetches update files and XML manifests over HTTP. Download keeps a local file whose hash already
 * matches. Otherwise it deletes the file, downloads a fresh copy and checks the hash again, and it
 * reports success only when the stored file matches. GetXmlString sends a GET that carries the
 * previous ETag and loads the body as XML without resolving external entities. It passes the XML
 * through CvHelper.IsXmlStringTrusted and on success returns it, with the new ETag and
 * Last-Modified values handed back through the ref parameters. Both methods log and swallow
 * exceptions, returning false or null.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.AutoUpdate
{
    public static class SecureFileDownloader
    {
        public static bool Download(string serverUrl, string savePath, string hash)
        {
            // An empty URL or a blank save path fails at once, before any disk or network access.
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrWhiteSpace(savePath))
            {
                return false;
            }

            try
            {
                // 校验文件存储文件夹
                var localFile = new FileInfo(savePath);
                // The target folder is created through SystemSecureFolder before any file is read
                // or written; if that fails the download is abandoned.
                if (!SystemSecureFolder.CreateFolder(localFile.DirectoryName))
                {
                    Logger.Error("Fail to create secured path:" + localFile.DirectoryName);
                    return false;
                }

                // 判断本地文件存在否
                if (localFile.Exists)
                {
                    // A cached file with the expected hash saves a network round trip, while a
                    // mismatching one is removed so DownloadFile writes a fresh copy.
                    if (CvHelper.CheckFileHash(localFile.FullName, hash))
                    {
                        Logger.Trace("File already downloaded:" + localFile.Name);
                        return true;
                    }

                    File.Delete(localFile.FullName);
                }

                using (var client = new WebClient())
                {
                    client.DownloadFile(serverUrl, localFile.FullName);
                }

                // The hash is checked again after downloading; a mismatching file stays on disk,
                // and the next call deletes it before retrying.
                if (CvHelper.CheckFileHash(localFile.FullName, hash))
                {
                    Logger.Trace("File downloaded:" + localFile.Name);
                    return true;
                }
                Logger.Warn("Download failed, hash is not correct:" + localFile.Name);

            }
            catch (Exception ex)
            {
                // Any throw from folder creation, deletion, the network or the hash check ends
                // here, and the method returns false.
                Logger.Error("Download " + serverUrl + " error:" + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// 发送http请求，以字符串形式返回发送结果。
        /// </summary>
        /// <param name="url">http或https </param>
        /// <param name="lastEtag">http cache 标识</param>
        /// <param name="lastUpdateTime">http cache 时间</param>
        /// <returns>string 返回的内容 如果失败了则返回null</returns>
        public static string GetXmlString(string url, ref string lastEtag, ref string lastUpdateTime)
        {
            string xmlResult = null;

            try
            {
                var httpReq = WebRequest.CreateHttp(url);
                httpReq.Method = "GET";
                httpReq.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
                // The request becomes conditional only when a previous ETag is known. A 304 reply
                // makes GetResponse throw a WebException, so null is returned and lastEtag and
                // lastUpdateTime keep their old values.
                if (!string.IsNullOrEmpty(lastEtag))
                {// add http header
                    httpReq.Headers.Add(HttpRequestHeader.IfNoneMatch, lastEtag);
                }

                using (var httpResponse = (HttpWebResponse)httpReq.GetResponse())
                {
                    using (var stream = httpResponse.GetResponseStream())
                    {
                        if (stream == null)
                        {
                            throw new NullReferenceException("the stream from internet is null");
                        }
                        // With XmlResolver null the loader fetches no external DTDs or entities,
                        // and PreserveWhitespace keeps the document's whitespace in the InnerXml
                        // that is checked and returned.
                        var xmlDoc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                        xmlDoc.Load(stream);
                        string errString;
                        if (!CvHelper.IsXmlStringTrusted(xmlDoc.InnerXml, out errString))
                        {
                            Logger.Debug(errString);
                            throw new Exception("The document is not trusted");
                        }

                        xmlResult = xmlDoc.InnerXml;
                        // The caching values change only after the document passed the check; when
                        // the response carries no ETag, lastUpdateTime is set to null.
                        lastEtag = httpResponse.GetResponseHeader("ETag");
                        lastUpdateTime = string.IsNullOrEmpty(lastEtag) ? null : httpResponse.GetResponseHeader("Last-Modified");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Exception while download " + url + ", " + ex.Message);
            }
            return xmlResult;
        }
    }
}
