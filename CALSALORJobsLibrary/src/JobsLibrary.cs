using System;
using System.IO;
using Newtonsoft.Json.Linq;
using SelroRen;

namespace CALSALORJobsLibrary
{
    /// <summary>
    /// Runs one fetched job by its jobName. Job arguments are top-level fields of the job JSON; a
    /// missing one counts as "".
    /// </summary>
    public class JobsLibrary
    {
        /// <summary>
        /// Returns the path of the result file to upload, or "" when there is nothing to send. The
        /// file is written in the temp folder because DeleteFiles clears the agent directory after
        /// the upload.
        /// </summary>
        public string ExecuteJobs(dynamic job, string server, int port, string user, string orgKey, string authToken)
        {
            JObject jobData = job;
            string jobName = Arg(jobData, "jobName");
            string filePath = Path.Combine(Path.GetTempPath(), "CALSALORJob_" + Arg(jobData, "jobId") + ".txt");
            // The IIS jobs append to the file, so a file left by an earlier run of this job id is removed.
            File.Delete(filePath);
            IIS iis = new IIS();
            try
            {
                switch (jobName)
                {
                    case "ListIISSites":
                        return iis.ListIISSites(jobName, Arg(jobData, "machineName"), filePath);
                    case "ListNameBasedIISSites":
                        return iis.ListNameBasedIISSites(Arg(jobData, "siteName"), Arg(jobData, "machineName"), filePath);
                    case "AddOrUpdateBinding":
                        int result = iis.addorUpdateBinding(Arg(jobData, "machineName"), Arg(jobData, "siteName"), Arg(jobData, "bindId"),
                            Arg(jobData, "storeName"), Arg(jobData, "thumbprint"), Arg(jobData, "bindInfo"), Arg(jobData, "restart"), Arg(jobData, "sni"));
                        File.WriteAllText(filePath, result.ToString());
                        return filePath;
                    default:
                        Log.InfoLogMessage("Unknown job: " + jobName);
                        return "";
                }
            }
            catch (Exception e)
            {
                // The error text is the job's result, so the server still hears back.
                Log.InfoLogMessage("Error in job " + jobName + ": " + e);
                File.WriteAllText(filePath, "Error:" + e.Message);
                return filePath;
            }
        }

        private static string Arg(JObject job, string name)
        {
            JToken value = job[name];
            return value == null ? "" : value.ToString();
        }
    }
}
