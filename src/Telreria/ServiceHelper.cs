/*
 * Manages a Task Scheduler task, named after the service plus " WatchDog", that runs "sc.exe
 * start" for the service as SYSTEM every five minutes. Creating it registers or replaces the task,
 * and deleting it removes the task only when present.
 */
using System;
using Microsoft.Win32.TaskScheduler;

namespace Telreria
{
    /// <summary>
    /// The watch-dog scheduled task: every few minutes, as SYSTEM, it starts the service when it
    /// is not running.
    /// </summary>
    public class ServiceHelper
    {
        private readonly string serviceName;
        private readonly BasicLogger logger;

        public ServiceHelper(string serviceName, BasicLogger logger)
        {
            this.serviceName = serviceName;
            this.logger = logger;
        }

        private string TaskName
        {
            get { return serviceName + " WatchDog"; }
        }

        public void CreateWatchDogScheduledTask()
        {
            using (var ts = new TaskService())
            {
                TaskDefinition td = ts.NewTask();
                td.RegistrationInfo.Description = "Starts " + serviceName + " when it is not running";
                // SYSTEM with the highest run level gives sc.exe the rights it needs to start a
                // service.
                td.Principal.UserId = "SYSTEM";
                td.Principal.LogonType = TaskLogonType.ServiceAccount;
                td.Principal.RunLevel = TaskRunLevel.Highest;
                var trigger = new TimeTrigger(DateTime.Now);
                trigger.Repetition.Interval = TimeSpan.FromMinutes(5);
                td.Triggers.Add(trigger);
                td.Actions.Add(new ExecAction("sc.exe", "start " + serviceName));
                // CreateOrUpdate replaces an existing task of the same name, so calling this again
                // only refreshes the definition.
                ts.RootFolder.RegisterTaskDefinition(TaskName, td, TaskCreation.CreateOrUpdate, "SYSTEM", null, TaskLogonType.ServiceAccount);
                logger.Log("Created watchdog scheduled task " + TaskName, BasicLogger.LogLevels.Trace);
            }
        }

        public void DeleteWatchDogScheduledTask()
        {
            using (var ts = new TaskService())
            {
                // The task is looked up first, so a missing task is a silent no-op that logs
                // nothing.
                if (ts.GetTask(TaskName) != null)
                {
                    ts.RootFolder.DeleteTask(TaskName, false);
                    logger.Log("Deleted watchdog scheduled task " + TaskName, BasicLogger.LogLevels.Trace);
                }
            }
        }
    }
}
