/*
 * Request lifecycle: claimed from not-started to in-progress, then completed or failed.
 */
using System;

namespace SollaTra.model.msg
{
    public class MessageStatus
    {
        public static String NOT_STARTED = "not-started";
        public static String IN_PROGRESS = "in-progress";
        public static String COMPLETED = "completed";
        public static String FAILED = "failed";
    }
}
