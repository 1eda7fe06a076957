/*
 * Timestamped log message whose properties raise no change notification.
 */
using Prism.Mvvm;
using System;

namespace FenraTor.ImportExport.ViewModels
{
    public class LogEntry : BindableBase
    {
        public DateTime DateTime { get; set; }
        public string Message { get; set; }
    }
}
