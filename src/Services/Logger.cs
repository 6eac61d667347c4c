/*
 * Configures Serilog's static Log, through which AtomSdk and GalvaLixApi write, at start.
 */
using System;
using System.IO;
using Serilog;

namespace ZALNEVEL.Services
{
    public static class Logger
    {
        public static void Configure()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZALNEVEL", "logs", "log-.txt");
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(path, rollingInterval: RollingInterval.Day)
                .CreateLogger();
        }
    }
}
