/*
 * Starts one background thread running TemplateWatcher on a new TemplateProcessorThread and
 * returns at once. The thread ends with the process.
 */
using System.Threading;
using SollaTra.log;
using SollaTra.model.helpers;
using SollaTra.model;
using CERTCLILib;
using MongoDB.Bson;

namespace SollaTra.processors
{
    public class TemplateProcessor
    {
        public static void Start()
        {
            TemplateProcessorThread templateProc = new TemplateProcessorThread();
            Thread workerThread = new Thread(templateProc.TemplateWatcher);
            workerThread.IsBackground = true;
            workerThread.Start();
        }
    }
}
