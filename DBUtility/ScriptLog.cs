using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace DBUtility
{
   /// <summary>
   /// This is a static class that provides access to a log4net <see cref="ILog"/>. The benefit of using this class over
   /// <see cref="LogManager"/> is that the log is pre-configured with a specific appender, pattern, and output file.
   /// </summary>
   public static class ScriptLog
   {
       #region Private Member Variables

      private const string SCRIPT_LOG_NAME = "SCRIPT_LOG";
      private const string APPENDER_NAME = "dbutility-script-appender";
      private const string FILE_LAYOUT_PATTERN = "%message%newline";

      /// <summary>
      /// A named logger, separate from the class-named loggers, so only messages sent through this
      /// class reach the preview file.
      /// </summary>
      private static readonly ILog SCRIPT_LOG = LogManager.GetLogger(SCRIPT_LOG_NAME);
      private static readonly ILog log = LogManager.GetLogger(typeof(ScriptLog));
      private static bool initialized = false;

      #endregion

       #region Public Properties

      /// <summary>
      /// Gets the upgrade preview log.
      /// </summary>
      public static ILog Log
      {
         get
         {
            return SCRIPT_LOG;
         }
      }

      #endregion

       #region Public Methods

      /// <summary>
      /// Initializes the upgrade preview log.
      /// </summary>
      /// <param name="pFileName">the file to which the upgrade preview log should log messages</param>
      public static void Initialize(string pFileName)
      {
         // A null file name leaves the log unconfigured; messages sent to it then go only to
         // whatever appenders the repository configuration gives.
         if (pFileName == null)
         {
            log.Error("pFileName == null");
            return;
         }

         // The flag stops a second call from adding another appender, which would write each line
         // twice.
         if (initialized)
         {
            log.Debug("ScriptLog.Initialize(): Upgrade preview log has already been initialized...");
            return;
         }

         initialized = true;

         // dynamically configure the upgrade preview log
         var hierarchy = (Hierarchy)LogManager.GetRepository();

         var appender = new FileAppender
                           {
                              Name = APPENDER_NAME,
                              Layout = new PatternLayout(FILE_LAYOUT_PATTERN),
                              Threshold = hierarchy.LevelMap["ALL"],
                              AppendToFile = true,
                              File = pFileName
                           };

         // The file appender opens its file only after ActivateOptions; without it nothing is
         // written.
         appender.ActivateOptions();

         var logger = (Logger)SCRIPT_LOG.Logger;
         logger.AddAppender(appender);
      }

      /// <summary>
      /// Writes the string response to the upgrade preview log using the INFO logging level. A single line comment will
      /// be logged if the provided response consists of a single line of text. A multiline comment will be logged if the
      /// provided response consists of multiple lines of text.
      /// </summary>
      /// <param name="pComment">the string comment to write as an INFO message</param>
      public static void Comment(string pComment)
      {
         // Null or empty text still writes a bare comment marker, which the processor uses as a
         // blank separator line.
         if (string.IsNullOrEmpty(pComment))
         {
            SCRIPT_LOG.Info("--");
            return;
         }

         var newLineChars = new[] { '\r', '\n' };
         // Empty entries are dropped, so blank lines inside a comment and Windows line endings do
         // not produce empty "-- " lines.
         var messageLines = pComment.Split(newLineChars, System.StringSplitOptions.RemoveEmptyEntries);

         foreach (var line in messageLines)
         {
            SCRIPT_LOG.Info("-- " + line);
         }
      }

      /// <summary>
      /// Writes the statement to the upgrade preview log using the INFO logging level.
      /// </summary>
      /// <param name="pStatement">the SQL statement</param>
      public static void Statement(string pStatement)
      {
         SCRIPT_LOG.Info(pStatement);
      }

      #endregion
   }
}
