/*
 * Splits a command-line argument array into named options and positional values, following rules
 * registered beforehand. Callers register each option key with AddRule, call Parse, then read the
 * results through the indexer, GetValues, GetOptionValue(s), Options and ContainsOption. Parse
 * walks the arguments in order and tracks the most recent option. Each following value is attached
 * to that option until its rule's maximum is reached; after that, values go to the positional list
 * stored under the empty-string key. Options and positional values share one ordered dictionary of
 * string lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;

namespace BraraTia.WaveConverterCafe
{
    public class CommandLineParser
    {
        #region Enum

        /// <summary>
        /// Outcome of Parse: a kind, plus the argument or option key it concerns, which is null
        /// when parsing finished.
        /// </summary>
        public class Result
        {
            public enum Kinds
            {
                Done,
                InvalidOption,
                TooMuchOptionParameters,
                TooLittleOptionParameters,
            }

            public Result(Kinds kind, string option)
            {
                this.kind = kind;
                this.option = option;
            }

            public Kinds Kind
            {
                get { return this.kind; }
            }

            public string Option
            {
                get { return this.option; }
            }

            #region Fields

            private Kinds kind;
            private string option;

            #endregion
        }
        #endregion

        #region Rule Class

        /// <summary>
        /// Limits on how many values may follow one option key: at least minCount, and at most
        /// maxCount unless infinite is set.
        /// </summary>
        private class Rule
        {
            public Rule(string key, int minCount, int maxCount)
            {
                this.key = key;
                this.minCount = minCount;
                this.maxCount = maxCount;
            }

            /// <summary>
            /// No upper limit: infinite makes IsValidTooMuch accept every further value, and
            /// maxCount stays int.MaxValue.
            /// </summary>
            public Rule(string key, int minCount) : this(key, minCount, int.MaxValue)
            {
                infinite = true;
            }

            /// <summary>
            /// A switch with no values: with maxCount 0, IsValidTooMuch(0) is already false, so a
            /// value written after the key becomes positional.
            /// </summary>
            public Rule(string key) : this(key, 0, 0)
            {
            }

            private Rule()
            {
            }

            public string Key
            {
                get { return this.key; }
            }

            /// <summary>
            /// Size of the allowed range counted inclusively, or 0 for a switch; for minCount 2 and
            /// maxCount 5 it is 5 - 2 + 1 = 4.
            /// </summary>
            public int RequireArgumentCount
            {
                get
                {
                    if (this.maxCount == 0)
                    {
                        return 0;
                    }

                    return this.maxCount - this.minCount + 1;
                }
            }

            /// <summary>
            /// Tells whether one more value may be attached when count values are already attached;
            /// with maxCount 1, count 0 passes and count 1 fails.
            /// </summary>
            public bool IsValidTooMuch(int count)
            {
                if (this.infinite)
                {
                    return true;
                }

                if (count >= this.maxCount)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Tells whether count attached values meet the minimum; Parse calls it when an
            /// option's values end, at the next option or at the end of the arguments.
            /// </summary>
            public bool IsValidTooLittle(int count)
            {
                if (count < this.minCount)
                {
                    return false;
                }

                return true;
            }

            #region Fields

            string key;
            int minCount;
            bool infinite = false;
            int maxCount = int.MaxValue;

            #endregion
        }
        #endregion Rule Class

        #region Public Methods

        /// <summary>
        /// Positional values, which Parse stores under the empty-string key; an empty array when
        /// there are none.
        /// </summary>
        public string[] GetValues()
        {
            return this[string.Empty];
        }

        /// <summary>
        /// First value of the option, or an empty string both when the option is absent and when it
        /// has no values. A repeated option accumulates its values in one list, so the first
        /// occurrence's value is returned.
        /// </summary>
        public string GetOptionValue(string key)
        {
            string[] values = this[key];

            if (values.Length > 0)
            {
                return values[0];
            }

            return string.Empty;
        }

        public string[] GetOptionValues(string key)
        {
            return this[key];
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException when the same key is registered twice.
        /// </summary>
        public void AddRule(string key, int minCount, int maxCount)
        {
            this.rules.Add(key, new Rule(key, minCount, maxCount));
        }

        public void AddRule(string key, int minCount)
        {
            this.rules.Add(key, new Rule(key, minCount));
        }

        public void AddRule(string key)
        {
            this.rules.Add(key, new Rule(key));
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// アクセスします。
        /// </summary>
        public string[] this[string key]
        {
            // Returns a new array copied from the stored list, so changing it does not affect the
            // parser; an unknown key gives an empty array, never null.
            get
            {
                if (!ContainsOption(key))
                {
                    return new string[0];
                }

                return ((StringList)this.options[key]).ToArray();
            }
        }

        /// <summary>
        /// Keys in dictionary order. This includes the empty-string key once a positional value
        /// exists, and each key sits where its option last appeared, because AddOption moves a
        /// repeated key to the end.
        /// </summary>
        public string[] Options
        {
            get
            {
                return this.options.Keys.Cast<string>().ToArray();
            }
        }
        ///
        /// 指定されたオプションが含まれているか取得します。
        ///
        public bool ContainsOption(string key)
        {
            // Linear scan with ordinal string equality over the stored keys.
            foreach (string optionKey in this.options.Keys)
            {
                if (optionKey == key)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 最後の引数にオプションのふりをするかどうか
        /// </summary>
        public bool LastArgumentIsNoOption { get; set; }

        #endregion

        /// <summary>
        /// Walks the arguments once, alternating between option keys and the values that follow
        /// them. Example with -o limited to one value: "-o out.bfwav a.wav" adds -o with argc 0;
        /// "out.bfwav" passes IsValidTooMuch(0), is attached and argc becomes 1; "a.wav" fails
        /// IsValidTooMuch(1), so it goes to the positional list and last is cleared. Results are
        /// added to whatever the parser already holds, since nothing is cleared first; a null args
        /// throws at AddRange.
        /// </summary>
        public Result Parse(string[] args)
        {
            string key = null;
            string last = null;
            int argc = 0;

            string token = null;
            string[] tokens = null;

            int i = 0;

            List<string> argList = new List<string>();
            argList.AddRange(args);

            for (; i < argList.Count; ++i)
            {
                string parameter = argList[i];

                // Only exact registered keys count as options; any other argument starting with a
                // dash is rejected below, so a value such as "-5" cannot follow an option.
                if (this.rules.ContainsKey(parameter))
                {
                    // A registered key that does not start with a dash is a plain value.
                    if (parameter.StartsWith("--") || parameter.StartsWith("-"))
                    {
                        // The two-element form, with an empty first token, sends the argument to
                        // the option case of the switch below.
                        tokens = new string[] { string.Empty, parameter };
                    }
                    else
                    {
                        tokens = new string[] { parameter };
                    }
                }
                else
                {
                    if (parameter.StartsWith("--") || parameter.StartsWith("-"))
                    {
                        return new Result(Result.Kinds.InvalidOption, parameter);
                    }

                    tokens = new string[] { parameter };
                }

                switch (tokens.Length)
                {
                    case 1:  ///< [key] paramater
                        // Strips at most one leading and one trailing quote character; for example
                        // 'a b' in single quotes becomes a b.
                        token = eraseToken.Replace(tokens[0], "$1");

                        if (last != null)
                        {
                            // key equals last here, because last is only ever set from key or
                            // cleared.
                            Rule rule = this.rules[key];

                            if (rule.IsValidTooMuch(argc))
                            {
                                this.AddParameter(last, token);

                                ++argc;
                            }
                            else
                            {
                                // Once the option is full, this value and every later value up to
                                // the next option become positional, since last is cleared.
                                this.AddParameter(string.Empty, token);
                                last = null;
                            }
                        }
                        else
                        {
                            this.AddParameter(string.Empty, token);
                        }
                        break;
                    case 2: ///< header key
                        key = tokens[1];
                        if (!this.rules.ContainsKey(key))
                        {
                            return new Result(Result.Kinds.InvalidOption, key);
                        }

                        // The previous option's values end here, so its minimum is checked before
                        // switching to the new option.
                        if (last != null)
                        {
                            Rule rule = this.rules[last];

                            if (!rule.IsValidTooLittle(argc))
                            {
                                // The result names the option that came up short.
                                return new Result(Result.Kinds.TooLittleOptionParameters, last);
                            }
                        }
                        last = key;
                        // argc restarts so that the new option's values are counted from zero.
                        argc = 0;

                        // A repeated option reuses its existing list, so values from every
                        // occurrence accumulate.
                        AddOption(last);
                        break;

                    default:
                        break;
                }

            }

            // The last option may have run out of arguments; for example, a trailing "-o" with a
            // minimum of one fails here with argc 0.
            if (last != null)
            {
                Rule rule = this.rules[last];

                if (!rule.IsValidTooLittle(argc))
                {
                    return new Result(Result.Kinds.TooLittleOptionParameters, key);
                }

                // Adds no new entry for the existing key, but moves it to the end of the order.
                this.AddOption(last);
            }

            return new Result(Result.Kinds.Done, null);
        }

        /// <summary>
        /// Creates an empty value list for a new key. For an existing key it removes and re-adds
        /// the same list, which keeps the values but moves the key to the end of the ordered
        /// dictionary.
        /// </summary>
        void AddOption(string key)
        {
            if (!this.ContainsOption(key))
            {
                var list = new StringList();
                this.options.Add(key, list);
            }
            else
            {
                var list = this.options[key] as StringList;
                this.options.Remove(key);
                this.options.Add(key, list);
            }
        }

        /// <summary>
        /// Appends one value, creating the list on first use; positional values use the
        /// empty-string key.
        /// </summary>
        void AddParameter(string key, string parameter)
        {
            StringList list = null;

            if ((list = this.GetParameterList(key)) == null)
            {
                list = new StringList();
                this.options.Add(key, list);
            }

            list.Add(parameter);
        }

        /// <summary>
        /// OrderedDictionary's indexer returns null for a missing key, and "as" yields null for a
        /// value that is not a StringList; either result means no list yet.
        /// </summary>
        private StringList GetParameterList(string key)
        {
            return this.options[key] as StringList;
        }

        #region Fields

        /// <summary>
        /// The group is lazy so that an optional closing quote can match before the end; the two
        /// quotes need not be the same character or both present.
        /// </summary>
        private static Regex eraseToken = new Regex(@"^['""]?(.*?)['""]?$", RegexOptions.Compiled);

        /// <summary>
        /// Keys are option keys plus the empty-string key for positional values, each mapped to a
        /// StringList, in insertion order.
        /// </summary>
        private OrderedDictionary options = new OrderedDictionary();
        /// <summary>
        /// Registered rules, keyed by exact option text.
        /// </summary>
        private Dictionary<string, Rule> rules = new Dictionary<string, Rule>();

        #endregion
    }

    #region StringList Class

    internal class StringList : List<string>
    {
    }

    #endregion
}
