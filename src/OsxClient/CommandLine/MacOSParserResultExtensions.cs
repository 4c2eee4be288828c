using System;
using System.Collections.Generic;
using CommandLine;

namespace Stratus.OsxClient.CommandLine
{
    /// <summary>
    /// Adapts MacOSParser results to the CommandLineParser MapResult style, routing up to five verb
    /// handlers through one six-slot mapping.
    /// </summary>
    public static class MacOSParserResultExtensions
    {
        /// <summary>
        /// With a single verb, running with no verb at all behaves as if that verb were given with
        /// default options.
        /// </summary>
        public static TResult MapResultWithFirstIfNoVerb<T1, TResult>(this MacOSParser<object> macOsParsed, 
            Func<T1, TResult> parsedFunc1, 
            Func<IEnumerable<Error>, TResult> notParsedFunc) where T1 : new()
        {
            // notParsedFunc fills the unused verb slots; their types are IEnumerable<Error>, so no
            // parsed verb can ever match them.
            return GenericMapping(macOsParsed, 
                parsedFunc1, 
                notParsedFunc, 
                notParsedFunc, 
                notParsedFunc,
                notParsedFunc,
                notParsedFunc,
                notParsedFunc,
                firstAsDefaultIfNoVerb: true);
        }
        
        public static TResult MapResultWithFirstIfNoVerb<T1, T2, TResult>(this MacOSParser<object> macOsParsed, 
            Func<T1, TResult> parsedFunc1,
            Func<T2, TResult> parsedFunc2,
            Func<IEnumerable<Error>, TResult> notParsedFunc) where T1 : new()
        {
            return GenericMapping(macOsParsed, 
                parsedFunc1, 
                parsedFunc2, 
                notParsedFunc, 
                notParsedFunc, 
                notParsedFunc,
                notParsedFunc,
                notParsedFunc,
                firstAsDefaultIfNoVerb: true);
        }
        
        public static TResult MapResultWithFirstIfNoVerb<T1, T2, T3, TResult>(this MacOSParser<object> macOsParsed, 
            Func<T1, TResult> parsedFunc1,
            Func<T2, TResult> parsedFunc2,
            Func<T3, TResult> parsedFunc3,
            Func<IEnumerable<Error>, TResult> notParsedFunc) where T1 : new()
        {
            return GenericMapping(macOsParsed, 
                parsedFunc1, 
                parsedFunc2, 
                parsedFunc3,
                notParsedFunc, 
                notParsedFunc, 
                notParsedFunc,
                notParsedFunc,
                firstAsDefaultIfNoVerb: true);
        }
        
        public static TResult MapResultWithFirstIfNoVerb<T1, T2, T3, T4, TResult>(this MacOSParser<object> macOsParsed, 
            Func<T1, TResult> parsedFunc1,
            Func<T2, TResult> parsedFunc2,
            Func<T3, TResult> parsedFunc3,
            Func<T4, TResult> parsedFunc4,
            Func<IEnumerable<Error>, TResult> notParsedFunc) where T1 : new()
        {
            return GenericMapping(macOsParsed, 
                parsedFunc1, 
                parsedFunc2, 
                parsedFunc3,
                parsedFunc4,
                notParsedFunc, 
                notParsedFunc, 
                notParsedFunc,
                firstAsDefaultIfNoVerb: true);
        }
        
        public static TResult MapResultWithFirstIfNoVerb<T1, T2, T3, T4, T5, TResult>(this MacOSParser<object> macOsParsed, 
            Func<T1, TResult> parsedFunc1,
            Func<T2, TResult> parsedFunc2,
            Func<T3, TResult> parsedFunc3,
            Func<T4, TResult> parsedFunc4,
            Func<T5, TResult> parsedFunc5,
            Func<IEnumerable<Error>, TResult> notParsedFunc) where T1 : new()
        {
            return GenericMapping(macOsParsed, 
                parsedFunc1, 
                parsedFunc2, 
                parsedFunc3,
                parsedFunc4,
                parsedFunc5,
                notParsedFunc, 
                notParsedFunc,
                firstAsDefaultIfNoVerb: true);
        }

        /// <summary>
        /// Unlike the WithFirstIfNoVerb overloads, a missing verb here prints help and ends in
        /// notParsedFunc.
        /// </summary>
        public static TResult MapResult<T1, TResult>(this MacOSParser<object> macOsParsed, 
            Func<T1, TResult> parsedFunc1, 
            Func<IEnumerable<Error>, TResult> notParsedFunc) where T1 : new()
        {
            return GenericMapping(macOsParsed, 
                parsedFunc1, 
                notParsedFunc, 
                notParsedFunc, 
                notParsedFunc,
                notParsedFunc,
                notParsedFunc,
                notParsedFunc);
        }

        public static TResult MapResult<T1, T2, TResult>(this MacOSParser<object> macOsParsed, 
            Func<T1, TResult> parsedFunc1,
            Func<T2, TResult> parsedFunc2,
            Func<IEnumerable<Error>, TResult> notParsedFunc) where T1 : new()
        {
            return GenericMapping(macOsParsed, 
                parsedFunc1, 
                parsedFunc2, 
                notParsedFunc, 
                notParsedFunc, 
                notParsedFunc,
                notParsedFunc,
                notParsedFunc);
        }

        public static TResult MapResult<T1, T2, T3, TResult>(this MacOSParser<object> macOsParsed, 
            Func<T1, TResult> parsedFunc1,
            Func<T2, TResult> parsedFunc2,
            Func<T3, TResult> parsedFunc3,
            Func<IEnumerable<Error>, TResult> notParsedFunc) where T1 : new()
        {
            return GenericMapping(macOsParsed, 
                parsedFunc1, 
                parsedFunc2, 
                parsedFunc3,
                notParsedFunc, 
                notParsedFunc, 
                notParsedFunc,
                notParsedFunc);
        }

        public static TResult MapResult<T1, T2, T3, T4, TResult>(this MacOSParser<object> macOsParsed, 
            Func<T1, TResult> parsedFunc1,
            Func<T2, TResult> parsedFunc2,
            Func<T3, TResult> parsedFunc3,
            Func<T4, TResult> parsedFunc4,
            Func<IEnumerable<Error>, TResult> notParsedFunc) where T1 : new()
        {
            return GenericMapping(macOsParsed, 
                parsedFunc1, 
                parsedFunc2, 
                parsedFunc3,
                parsedFunc4,
                notParsedFunc, 
                notParsedFunc, 
                notParsedFunc);
        }

        public static TResult MapResult<T1, T2, T3, T4, T5, TResult>(this MacOSParser<object> macOsParsed, 
            Func<T1, TResult> parsedFunc1,
            Func<T2, TResult> parsedFunc2,
            Func<T3, TResult> parsedFunc3,
            Func<T4, TResult> parsedFunc4,
            Func<T5, TResult> parsedFunc5,
            Func<IEnumerable<Error>, TResult> notParsedFunc) where T1 : new()
        {
            return GenericMapping(macOsParsed, 
                parsedFunc1, 
                parsedFunc2, 
                parsedFunc3,
                parsedFunc4,
                parsedFunc5,
                notParsedFunc, 
                notParsedFunc);
        }
        
        /// <summary>
        /// Slots that are not used by the caller carry notParsedFunc, so only the real verb types
        /// can match. The new() constraint on T1 is needed only so that a default T1 can be built
        /// when no verb is given.
        /// </summary>
        private static TResult GenericMapping<T1, T2, T3, T4, T5, T6, TResult>(MacOSParser<object> macOsParsed, 
            Func<T1, TResult> parsedFunc1,
            Func<T2, TResult> parsedFunc2,
            Func<T3, TResult> parsedFunc3,
            Func<T4, TResult> parsedFunc4,
            Func<T5, TResult> parsedFunc5,
            Func<T6, TResult> parsedFunc6,
            Func<IEnumerable<Error>, TResult> notParsedFunc,
            bool firstAsDefaultIfNoVerb = false) where T1 : new()
        {
            // This check must come before the error branch, because NoVerb is also listed there
            // and would otherwise print help instead.
            if (firstAsDefaultIfNoVerb && macOsParsed.Result == MacOSParsedResult.NoVerb)
            {
                // The options are built by the parameterless constructor, so every option keeps
                // its property default and no parser defaults are applied.
                return parsedFunc1(new T1());
            }

            // For errors, a missing verb or a version request, the help text is written to the
            // parser output and the caller gets an empty error list, never the real errors.
            if (macOsParsed.Result == MacOSParsedResult.Error ||
                macOsParsed.Result == MacOSParsedResult.NoVerb ||
                macOsParsed.Result == MacOSParsedResult.VersionRequested)
            {
                macOsParsed.Output.Write(macOsParsed.HelpText);
                return notParsedFunc(new List<Error>());
            }

            // Only a successful parse reaches the inner CommandLineParser result.
            return macOsParsed.InnerParsed.MapResult(
                parsedFunc1,
                parsedFunc2,
                parsedFunc3,
                parsedFunc4,
                parsedFunc5,
                parsedFunc6,
                notParsedFunc
            );
        }
    }
}
