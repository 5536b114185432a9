/*
 * Carries one engine operation from end to end. Type selects the operation, and Param0–Param8 hold
 * its boxed inputs. Result0–Result4 and Status are filled in as the task is executed, so the same
 * object, or the reply that replaces it, carries the outcome back to the caller.
 */
using System;

namespace ElreRo.Hub.EngineGate
{
    public class EngineTask
    {
        public EngineTaskType Type { get; set; }

        public object Param0 { get; set; }
        public object Param1 { get; set; }
        public object Param2 { get; set; }
        public object Param3 { get; set; }
        public object Param4 { get; set; }
        public object Param5 { get; set; }
        public object Param6 { get; set; }
        public object Param7 { get; set; }
        public object Param8 { get; set; }

        public object Result0 { get; set; }
        public object Result1 { get; set; }
        public object Result2 { get; set; }
        public object Result3 { get; set; }
        public object Result4 { get; set; }

        public EngineTaskStatus Status { get; set; }

        public EngineTask()
        {

        }
        
        /// <summary>
        /// new EngineTask(type) binds here and not to the optional-parameter overload, because C#
        /// prefers a candidate that needs no default arguments.
        /// </summary>
        public EngineTask(EngineTaskType type)
        {
            Type = type;
        }

        public EngineTask(EngineTaskType type, object param0 = null, object param1 = null, object param2 = null,
            object param3 = null, object param4 = null, object param5 = null, object param6 = null,
            object param7 = null, object param8 = null)
        {
            this.Type = type;
            this.Param0 = param0;
            this.Param1 = param1;
            this.Param2 = param2;
            this.Param3 = param3;
            this.Param4 = param4;
            this.Param5 = param5;
            this.Param6 = param6;
            this.Param7 = param7;
            this.Param8 = param8;
        }
    }
}
