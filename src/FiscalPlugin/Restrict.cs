/*
 * Checks whether a license exists for one fiscal number, using a signed license file beside the
 * database and a TLS request to a license server. Start picks the source: an unexpired file whose
 * signature verifies is used as is, otherwise the server is asked, and any failure there falls
 * back to the file. Both paths check an RSA signature against a certificate blob kept in the
 * LicData table, and a successful server reply refreshes both the file and that table. The latest
 * answer is kept in licAnswer, which LicenceIsActual reads and an optional timer refreshes from
 * the server. Start must run before the other readers because it creates the RSA provider they
 * use.
 */
using BankTerminalConnector;
using Resto.Front.Api;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Resto.Front.Api.Data.Device;
using TcpConnectWrap;
using TcpConnectWrap.Models;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.IO;
using Path = System.IO.Path;
using BankTerminalConnector.Db;
using BankTerminalConnector.Settings;

namespace FiscalPlugin
{
  public class Restrict
  {
    /// <summary>
    /// Serial number the license is bound to; it also names the license file and is the LicData key
    /// written by the server path.
    /// </summary>
    private string fiscalNumber;
    private string pathToLicFile;
    private string pathToDataBase;

    /// <summary>
    /// Raw bytes of the license file as last read by GetLicFromFile.
    /// </summary>
    private byte[] licFromFile;

    private byte[] licFromServer;

    /// <summary>
    /// Server port for GetLicGlobal; the address below is used both to connect and as the host name
    /// checked during the TLS handshake.
    /// </summary>
    private static int port = 8888;

    private static string address = "lic.licence-server.example";

    private MessageHandler messageHandler;

    /// <summary>
    /// Created only in Start. Both license readers import a public key blob into it, so if Start
    /// has not run they hit an exception and end up returning null.
    /// </summary>
    private RSACryptoServiceProvider rsa;

    /// <summary>
    /// 3 600 000 ms, so the timer repeats once an hour by default.
    /// </summary>
    private const int timerDelay = 3600000;

    /// <summary>
    /// 80 000 ms, so the first timed refresh runs 80 seconds after SetTimer.
    /// </summary>
    private const int timerStart = 80000;

    private System.Threading.Timer timerCheck;
    /// <summary>
    /// Latest license answer. Start writes it, and so does each timer tick; LicenceIsActual reads
    /// it. It stays null until one of them has finished.
    /// </summary>
    private LicAnswer licAnswer;

    public Restrict(string fn, string pathToDb) {
      PluginContext.Log.Info("Create check License object");
      fiscalNumber = fn;
      // The license file sits beside the database and is named after the serial number, e.g.
      // pathToDb "dir/bank.db" with fn "123" gives "dir/123.lic".
      pathToLicFile = Path.Combine(Path.GetDirectoryName(pathToDb), fiscalNumber + ".lic");
      pathToDataBase = pathToDb;
      messageHandler = new MessageHandler();
    }

    /// <summary>
    /// Запускает проверку лицензии
    /// </summary>
    /// <param name="action">Действие, если лицензия не актуальна</param>
    public Task Start(Action<State, string> action) {
      // Runs on a pool thread and blocks on each async helper with .Result, so the steps below run
      // strictly in order.
      return Task.Run(() => {
                        PluginContext.Log.Info("Сheck License " + fiscalNumber);
                        rsa = new RSACryptoServiceProvider(1024);
                        LicAnswer licAnswer = null;
                        // An empty serial skips the whole check: the action is not called and
                        // licAnswer keeps its previous value.
                        if (string.IsNullOrEmpty(fiscalNumber))
                        {
                          PluginContext.Log.Info("SN is empty, return");
                          return;
                        }
                        if (LicFileIsExist().Result)//проверка лицензии из файла
                        {
                          Logger.Info("License file exist, check.");
                          licAnswer = GetLicFromFile().Result;
                          // A file answer that failed verification (null) or whose end date has
                          // passed is replaced by a server request; e.g. a file valid until
                          // yesterday triggers the refresh.
                          if (licAnswer == null || licAnswer.to < DateTime.Now)//если срок действия истек - обновление
                          {
                            licAnswer = GetLicGlobal().Result;//Обновление
                          }
                        }
                        else //запрос лицензии с сервера
                        {
                          Logger.Info("License file not exist, request.");
                          licAnswer = GetLicGlobal().Result;
                        }

                        // Null here means neither the server nor the file produced a verified
                        // answer.
                        if (licAnswer == null)
                        {
                          action(State.Error, "Не можливо перевірити ліцензію, дивіться лог");
                        }
                        else
                        {
                          // Both tests run independently, so an answer that has the error flag and
                          // a past end date calls the action twice.
                          if (licAnswer.isError)
                          {
                            action(State.Error, "Ліцензія відсутня на даний СН");
                          }
                          if (licAnswer.to < DateTime.Now)
                          {
                            action(State.Error, "Ліцензія відсутня, діяла до " + licAnswer.to.ToString());
                          }
                        }

                        // Stored even when null or expired, which makes LicenceIsActual return
                        // false.
                        this.licAnswer = licAnswer;
                      });
    }

    /// <summary>
    /// Проверка наличия файла лицензии
    /// </summary>
    public async Task<bool> LicFileIsExist() {
      return await Task.Run(() => {
                              return new FileInfo(pathToLicFile).Exists;
                            });
    }

    /// <summary>
    /// Проверка лицензии из файла
    /// </summary>
    public async Task<LicAnswer> GetLicFromFile() {
      try
      {
        // A missing file yields null, the same result as a failed verification.
        if (!await LicFileIsExist())
        {
          PluginContext.Log.Info("No lic file "+fiscalNumber);
          return null;//lic файла нет
        }

        // The file holds base64 text. The signature is checked over that text, and its decoded
        // bytes are the serialized answer.
        licFromFile = File.ReadAllBytes(pathToLicFile);

        using (DatabaseContext db = new DatabaseContext(pathToDataBase))
          {
            // Takes the first LicData row. Its certificate and signature are the ones stored by
            // the last successful server request.
            var lc = db.LicData.FirstOrDefault();
            if (lc == null) {
              PluginContext.Log.Info("LicData in db is null");
              return null; // нет данных лицензии в бд
            }

            //certificate--- в формат RSACryptoServiceProvider
            rsa.ImportCspBlob(Convert.FromBase64String(lc.Cert));

            //проверка подписи
            if (await messageHandler.VerifySign(Encoding.UTF8.GetString(licFromFile), lc.Signature, rsa))
            {
              PluginContext.Log.Info("License verified "+fiscalNumber);
              LicAnswer answerLic = await messageHandler.Deserialization<LicAnswer>(Convert.FromBase64String(Encoding.UTF8.GetString(licFromFile)));
              Logger.Info($"License from file: from {answerLic.from}, to {answerLic.to}");
              return answerLic;
            }
            else
            {
              PluginContext.Log.Info("License in file not verified "+fiscalNumber);
              return null; // подпись не верна
            }
          }
        }
        catch (Exception ex)
        {
            // Any failure while reading, importing the key or deserializing is reported as no
            // license.
            PluginContext.Log.Info("Licence file not find or not opened, exception: "+ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Запрос лицензии из интернета
    /// </summary>
    public async Task<LicAnswer> GetLicGlobal() {
      PluginContext.Log.Info("Get licence from server "+fiscalNumber);
      byte[] licDataFromServer = null;
      string lic64FromServer = null;
      AdditionalLicData additionalData = null;

      NetworkStream stream = null;
      TcpClient client = new TcpClient();

      try
      {
        // Connects and runs the TLS handshake on a pool thread. ValidateServerCertificate decides
        // whether the handshake passes, and a failure throws into the catch below. The underlying
        // network stream is returned and carries the request and reply.
        stream = await Task.Run(() => {
          client.Connect(address, port);
          NetworkStream ns = client.GetStream();

          //создаем поток ssl
          SslStream sslStream = new SslStream(ns, false, new RemoteCertificateValidationCallback(ValidateServerCertificate), null);
          //аутентификация, конфиг 
          sslStream.AuthenticateAsClient(address);
          return ns;
        });

        Resto.Front.Api.Data.Organization.IRestaurant host = PluginContext.Operations.GetHostRestaurant();

        // Reads CrmId through reflection as a nullable int for the request.
        var properties = host.GetType().GetProperty("CrmId");// возвращает крмид, int не может быть равен нулю
        int? crmId = (int?)properties.GetValue(host, System.Reflection.BindingFlags.GetProperty, null, null, null);

        // .Value throws when CrmId has no value, which sends the method into the catch and its
        // file fallback.
        var crmIdValue = host.CrmId.Value;
        PluginContext.Log.Info("TcpClient - request to SslStream");

        // The project name depends on the BackgroundPayment setting, so the server can tell the
        // two payment modes apart.
        LicRequest request = new LicRequest
        {
            indentifier = fiscalNumber,
            project = TerminalSettingsHandler.GetSettings().BackgroundPayment ? "TerminalBackground" : "Terminal", // тут название проекта
            CRMID = crmId,
            RMS = host.CompanyName
        };
        //сериализация -> отправка
        await messageHandler.SerializeAndWrite(stream, request);

        //получение   LicAnswer в виде масиива байт
        licDataFromServer = await messageHandler.ReadBytes<LicAnswer>(stream); // Потом для базы данных лицензий используем этот массив байт
        // This base64 form is written to the license file and compared with the existing file.
        lic64FromServer = Convert.ToBase64String(licDataFromServer);

        // The reply is read in this order: the serialized answer bytes first, then the certificate
        // and signature that cover them.
        additionalData = await messageHandler.Read<AdditionalLicData>(stream);

        //certificate--- в формат RSACryptoServiceProvider
        rsa.ImportCspBlob(Convert.FromBase64String(additionalData.certificate.openCert));

        // This throw, like a failed signature check, lands in the catch and falls back to the
        // file.
        if (licDataFromServer == null)
        {
          throw new Exception("Lic data from server empty");
        }

        //проверка подписи сообщения
        if (!await messageHandler.VerifySign(licDataFromServer, additionalData.signature, rsa))
        {
          throw new Exception("Verify sign error");
        }
        //десериализация -- LicAnswer serverAnswer
        LicAnswer answerLic = await messageHandler.Deserialization<LicAnswer>(licDataFromServer);
        Logger.Info($"License answer from server: from: {answerLic.from}, to: {answerLic.to}");

        //запись лицензии в файл/перезапись/создание
        if (await LicFileIsExist())
        {
          // The existing file is rewritten only when the base64 of its bytes differs from
          // lic64FromServer.
          if (Convert.ToBase64String(File.ReadAllBytes(this.pathToLicFile)) != lic64FromServer)
          {
            // File.Create truncates the old content before the new base64 text is written.
            FileStream fs = File.Create(pathToLicFile);
            byte[] lic64Utf8Data = Encoding.UTF8.GetBytes(lic64FromServer);

            fs.Write(lic64Utf8Data, 0, lic64Utf8Data.Length);
            fs.Flush();
            fs.Dispose();
          }
        }
        else //если нет - создать, запись
        {
          FileStream fs = File.Create(pathToLicFile);
          byte[] lic64Utf8Data = Encoding.UTF8.GetBytes(lic64FromServer);
          fs.Write(lic64Utf8Data, 0, lic64Utf8Data.Length);
          fs.Flush();
          fs.Dispose();
        }

        // Keyed by SerialNumber: an unseen serial gets a new row; otherwise the certificate and
        // signature are updated and ExchangeDate is touched. GetLicFromFile later verifies the
        // file with these values.
        using (DatabaseContext db = new DatabaseContext(pathToDataBase))
        {
           var lc = db.LicData.FirstOrDefault(x => x.SerialNumber == fiscalNumber);

           if (lc == null)
           {
            db.LicData.Add(new Lic_Data {
              Id = Guid.NewGuid().ToString(),
              Cert = additionalData.certificate.openCert,
              Signature = additionalData.signature,
              CreatedDate = DateTime.Now,
              ExchangeDate = DateTime.Now,
              SerialNumber = fiscalNumber
            });
          }
          else
          {
            if (lc.Cert != additionalData.certificate.openCert)
            {
              lc.Cert = additionalData.certificate.openCert;
            }
            if (lc.Signature != additionalData.signature)
            {
              lc.Signature = additionalData.signature;
            }
            lc.ExchangeDate = DateTime.Now;
          }
          // A single save commits either the insert or the update.
          db.SaveChanges();
        }

        stream.Close();
        client.Close();
        return answerLic;
      }
      catch (Exception ex)
      {
        // Either may still be null or unopened depending on where the failure happened, so both
        // are checked before closing.
        if (stream != null) {
          stream.Close();
        }
        if (client != null) {
          client.Close();
        }

        // Logs the failure. The method then falls back to the stored file, so a server outage
        // still yields the last verified file answer, or null when there is none.
        PluginContext.Log.WarnFormat("Exception: {0}", ex.Message);
        PluginContext.Log.Warn(ex.StackTrace);
        if (ex.InnerException != null)
        {
          PluginContext.Log.InfoFormat("Inner exception: {0}", ex.InnerException.Message);
          PluginContext.Log.Warn(ex.InnerException.StackTrace);
        }
        //в случае недоступности сервера - проверяем лицензию из файла
        return await GetLicFromFile();
      }
    }

    /// <summary>
    /// Проверка актуальности лицензии (метод может вызывать оплата)
    /// </summary>
    public bool LicenceIsActual() {
      if (licAnswer == null) { return false; }
      // Needs both the active flag and an end date still ahead; e.g. active false with an end date
      // a day away still returns false.
      if (licAnswer.active && DateTime.Now < licAnswer.to)
      {
        return true;
      }

      return false;
    }
    /// <summary>
    /// Check Certificate
    /// </summary>
    public static bool ValidateServerCertificate(
      object sender,
      X509Certificate certificate,
      X509Chain chain,
      SslPolicyErrors sslPolicyErrors)
    {
      // Accepts the server only when the platform reports no chain, name or availability errors
      // for its certificate.
      if (sslPolicyErrors == SslPolicyErrors.None)
        return true;

      PluginContext.Log.InfoFormat("Certificate error: {0}", sslPolicyErrors);

      // Do not allow this client to communicate with unauthenticated servers.
      return false;
    }
    /// <summary>
    /// Run timer
    /// </summary>
    public void SetTimer(int period = timerDelay, int firstStart = timerStart) {
      // The first call creates the timer. Later calls only reschedule it, returning the result of
      // Change to the log.
      if (timerCheck == null)
      {
        PluginContext.Log.Info($"Set timer licence check: start {firstStart / 1000} sec, repeat {period / 1000} sec");
        timerCheck = new System.Threading.Timer(async (state) => {
          // Each tick replaces licAnswer with the server result, which is the file answer or null
          // when the server fails, so a tick can turn LicenceIsActual false. Start's action is not
          // called from here.
          licAnswer = await this.GetLicGlobal();
        }, this, firstStart, period);
      }
      else
        PluginContext.Log.Info($"Change backup timer: {timerCheck.Change(firstStart, period)}");
    }
    /// <summary>
    /// Stop timer
    /// </summary>
    public void DeleteTimer() {
      PluginContext.Log.Info("Delete backup timer ");
      if (timerCheck != null)
      {
        timerCheck.Dispose();
        // Clearing the field lets a later SetTimer create a new timer.
        timerCheck = null;
      }
    }
  }
}
