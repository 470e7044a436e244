namespace WDNetAnalyzer.DeviceTests
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    ///   A test with the results of its last run.
    /// </summary>
    internal abstract class Test : ITest
    {
        protected Test(string name)
        {
            this.Name = name;
            this.Results = new List<KeyValuePair<string, string>>();
        }

        /// <summary>
        ///   Gets or sets a value indicating whether the test runs.
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        ///   Gets the name of the test.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        ///   Gets or sets a value indicating whether the last run passed; null before any run.
        /// </summary>
        public bool? Passed { get; set; }

        /// <summary>
        ///   Gets the measurements of the last run, by name.
        /// </summary>
        public List<KeyValuePair<string, string>> Results { get; private set; }

        /// <summary>
        ///   Gets or sets the exception of the last run.
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        ///   Runs the test; it fails by throwing.
        /// </summary>
        public abstract void Run(TestInformation information);

        public override string ToString()
        {
            return this.Name;
        }

        protected void AddResult(string name, object value)
        {
            this.Results.Add(new KeyValuePair<string, string>(name, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)));
        }
    }
}
