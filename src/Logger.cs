/*
 * Records launcher messages in a local log file under the temp directory, can mirror them to
 * per-machine files in a remote folder, and forwards each entry as a status message through the
 * COM object registered as "Microsoft.SMS.Event". The constructor fixes the local path and a
 * braced GUID LogId. Callers may then call RemoteLogLocation to turn on remote copies before they
 * log. Verbose and warning entries go to the main remote file and errors go to a separate error
 * file, while LogErrorLocal touches only the local file. Every status or assessment send runs on a
 * new thread, so callers return before it is submitted, and any failure during the send is
 * swallowed.
 */
using System;
using System.IO;
using System.Threading;
using System.Runtime.Serialization.Json;

namespace TSLauncher
{
    public class Logger
    {
        /// <summary>
        /// "G" is the general date/time pattern, a short date plus a long time, formatted with the
        /// current culture.
        /// </summary>
        public string DtFormat { get; set; } = "G";
        /// <summary>
        /// This flag is read inside the worker threads, so it takes effect when a message is sent,
        /// not when it is logged.
        /// </summary>
        public bool SuppressStatusTransmission { get; set; }
        private string LogFile = string.Empty;
        /// <summary>
        /// This is set to true only after the access probe in RemoteLogLocation succeeds. The first
        /// failed remote write clears it, and it stays off until RemoteLogLocation succeeds again.
        /// </summary>
        private bool UseRemoteLog;
        private string RemoteLogFileName = string.Empty;
        private string RemoteLogErrorFileName = string.Empty;
        /// <summary>
        /// This value is sent as InsertionString2 in every status and assessment message, so it
        /// links all messages from one Logger instance.
        /// </summary>
        public string LogId { get; set; }

        /// <summary>
        /// This value is sent as InsertionString10. It stays null unless a caller sets it.
        /// </summary>
        public string AdvertId { get; set; }

        enum StatusType
        {
            Info,
            Warning,
            Error
        }


        public Logger()
        {
            // Each entry is appended to this fixed file, so the file collects entries across runs.
            LogFile = System.IO.Path.Combine(Path.GetTempPath(), "TSLaunch.log");
            // The "B" format yields hyphenated hex digits enclosed in braces.
            LogId = Guid.NewGuid().ToString("B");
        }

        public void RemoteLogLocation(string loglocation, string build)
        {
            if (string.IsNullOrEmpty(loglocation))
                return;            

            if (Directory.Exists(loglocation))
            {
                // For example, machine PC01 with build 1.2 gives PC01_1.2_TSLaunch.log here and
                // PC01_ERROR_1.2_TSLaunch.log for errors.
                RemoteLogFileName = Path.Combine(loglocation, Environment.MachineName + "_" + build + "_TSLaunch.log");
                RemoteLogErrorFileName = Path.Combine(loglocation, Environment.MachineName + "_ERROR_" + build + "_TSLaunch.log");
               
                try
                {
                    // Reading the ACL serves as an access probe. If it throws, remote logging
                    // stays in its previous state.
                    Directory.GetAccessControl(loglocation);
                    UseRemoteLog = true;
                }
                catch (System.UnauthorizedAccessException e)
                {
                    LogError("Failed access remote log location '" + loglocation + "', UnauthorizedAccessException: " + e.Message);                    
                }
                catch (Exception e)
                {                    
                    LogError("Failed access remote log location '" + RemoteLogFileName + "', Exception: " + e.Message);
                }
            }
            else
            {
                LogWarning("Remote log location " + loglocation + " doesn't exist.");
            }
        }
 
       
        public void LogVerbose(string s)
        {
            string logtext = "[VERBOSE] " + DateTime.Now.ToString(DtFormat) + " " + s + Environment.NewLine;
                        
            WriteLog(logtext);            
            // The thread captures the finished line, timestamp and newline included. Passing
            // isStatus as false tags the message "TSLaunchLog".
            Thread send = new Thread(() => this.SendStatusMessage(logtext, null, StatusType.Info, false));
            send.Start();            
        }

        public void LogWarning(string s)
        {
            string logtext = "[WARNING] " + DateTime.Now.ToString(DtFormat) + " " + s + Environment.NewLine;

            WriteLog(logtext);
            Thread send = new Thread(() => this.SendStatusMessage(logtext, null, StatusType.Warning, false));
            send.Start();            
        }
        public void LogError(string s)
        {
            string logtext = "[ERROR] " + DateTime.Now.ToString(DtFormat) + " " + s + Environment.NewLine;

            // Errors go through WriteLogError, so their remote copy lands in the separate error
            // file.
            WriteLogError(logtext);
            Thread send = new Thread(() => this.SendStatusMessage(logtext, null, StatusType.Error, false));
            send.Start();            
        }
        
        public void LogErrorLocal(string s)
        {
            string logtext = "[ERROR] " + DateTime.Now.ToString(DtFormat) + " " + s + Environment.NewLine;                       
            // This writes the local file only, with no remote copy and no status message.
            File.AppendAllText(LogFile, logtext); 
        }

        /// <summary>
        /// The text is sent without a timestamp. Passing isStatus as true tags it "TSLaunchStatus",
        /// and result is attached only when it is non-empty.
        /// </summary>
        public void SendStatus(string s, string result)
        {
            Thread send = new Thread(() => this.SendStatusMessage(s, result, StatusType.Info, true));
            send.Start();
        }
        public void SendAssesmentResult(AssessmentResult r)
        {
            Thread send = new Thread(() => this.SendAssessmentMessage(r)); 
            send.Start();            
        }



        /// <summary>
        /// The local write happens first. If it throws, the exception reaches the caller and the
        /// remote write is never attempted.
        /// </summary>
        private void WriteLog(string text)
        {
            File.AppendAllText(LogFile, text);

            if (UseRemoteLog)
            {
                try
                {
                    File.AppendAllText(RemoteLogFileName, text);
                }
                catch (Exception e)
                {                    
                    // The flag is cleared before LogError, so the error entry is written only
                    // locally instead of going back to the failing remote file.
                    UseRemoteLog = false;
                    LogError("Failed writing to remote log '" + RemoteLogFileName + "', turning off usage. Exception: '" + e.Message);                    
                }
            }
        }

        private void WriteLogError(string text)
        {
            File.AppendAllText(LogFile, text);

            if (UseRemoteLog)
            {
                try
                {
                    File.AppendAllText(RemoteLogErrorFileName, text);
                }
                catch (Exception e)
                {
                    UseRemoteLog = false;
                    LogError("Failed writing to remote log '" + RemoteLogErrorFileName + "', turning off usage. Exception: '" + e.Message);
                }
            }
        }

        /// <summary>
        /// Info, Warning and Error map to the matching generic status message event types, and the
        /// message text is split across insertion strings.
        /// </summary>
        private void SendStatusMessage(string message, string result, StatusType t, bool isStatus)
        {

            if (SuppressStatusTransmission)
                return;
            
            string smseventtype = string.Empty;

            switch (t)
            {
                case StatusType.Info:
                    smseventtype= "SMS_GenericStatusMessage_Info";
                    break;

                case StatusType.Warning:
                    smseventtype = "SMS_GenericStatusMessage_Warning";
                    break;

                case StatusType.Error:
                    smseventtype = "SMS_GenericStatusMessage_Error";
                    break;
            }

            // Send status message onto Status Message system. 

            try
            {
                // The object is late-bound through dynamic. If the ProgID is not registered,
                // CreateInstance throws, and the empty catch below absorbs it.
                dynamic smsevent = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.SMS.Event"));
                smsevent.EventType = smseventtype;
                smsevent.SetProperty("Attribute403", Environment.MachineName);
                smsevent.SetProperty("InsertionString1", isStatus ? "TSLaunchStatus" : "TSLaunchLog");
                smsevent.SetProperty("InsertionString2", this.LogId);

                // Text over 250 characters is split. A 300-character message sends its first 250
                // characters as InsertionString3 and the remaining 50 as InsertionString4.
                if (message.Length > 250)
                {
                    smsevent.SetProperty("InsertionString3", message.Substring(0, 250));
                    smsevent.SetProperty("InsertionString4", message.Substring(250, message.Length - 250));
                }
                else
                {
                    smsevent.SetProperty("InsertionString3", message);
                }

                if (!string.IsNullOrEmpty(result))
                {
                    smsevent.SetProperty("InsertionString5", result);
                }

                smsevent.SetProperty("InsertionString10", this.AdvertId);
                smsevent.Submit();
                // This releases the COM reference right away instead of waiting for garbage
                // collection.
                if (System.Runtime.InteropServices.Marshal.IsComObject(smsevent) == true)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(smsevent);                
            }
            catch {  }
        }

        private void SendAssessmentMessage(AssessmentResult result)
        {

            if (SuppressStatusTransmission)
                return;

            string smseventtype = string.Empty;
            
            // A successful assessment is sent as an Info event and a failed one as an Error event.
            if (result.Success == true)
                smseventtype = "SMS_GenericStatusMessage_Info";
            else
                smseventtype = "SMS_GenericStatusMessage_Error";

            // Send status message onto Status Message system. 
            try
            {
                dynamic smsevent = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.SMS.Event"));
                smsevent.EventType = smseventtype;
                smsevent.SetProperty("Attribute403", Environment.MachineName);
                smsevent.SetProperty("InsertionString1", "TSLaunchAssesment");
                smsevent.SetProperty("InsertionString2", this.LogId);
                // The whole result is serialized to JSON in one insertion string, and no length
                // split is applied, unlike plain log messages.
                smsevent.SetProperty("InsertionString3", this.ConvertTypeToJsonString<AssessmentResult>(result));
                smsevent.SetProperty("InsertionString4", (result.Success == true) ? "Succeeded" : "Failed"); 
                smsevent.SetProperty("InsertionString10", this.AdvertId);
                smsevent.Submit();
                if (System.Runtime.InteropServices.Marshal.IsComObject(smsevent) == true)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(smsevent);
            }
            catch { }
        }


        /// <summary>
        /// Serializes obj with the data contract of the declared type T, not its runtime type, and
        /// decodes the serializer's UTF-8 bytes into a string.
        /// </summary>
        private string ConvertTypeToJsonString<T>(T obj)
        {
            MemoryStream mstream = new MemoryStream();
            DataContractJsonSerializer jsonser = new DataContractJsonSerializer(typeof(T));
            jsonser.WriteObject(mstream, obj);
            byte[] json = mstream.ToArray();
            mstream.Close();
            return System.Text.Encoding.UTF8.GetString(json, 0, json.Length);
        }

    }
}
