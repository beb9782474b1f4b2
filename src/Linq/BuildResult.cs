/*
 * Carries a builder's output: the generated statement text and the named argument values, with
 * setters limited to this assembly.
 */
using System.Collections.Generic;

namespace Obmetra.FrameWork7.ORM.Linq
{
    public class BuildResult
    {

       public  string ResultString
        {
            get;
            internal  set;
        }

        public IDictionary<string, object> Arguments
        {
            get;
            internal set;
        }

        /// <summary>
        /// Returns the statement text, which is null when a builder, such as UpdateBuilder, sets
        /// only Arguments.
        /// </summary>
        public override string ToString()
        {
            return ResultString;
        }
    }
}
