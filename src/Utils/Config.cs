using GenLib.Periphery.Scale;

namespace GenLib.Utils {

    public static class Config {
        /// <summary>
        /// One instance for the whole process; DisplayWeightUnit starts as Kg.
        /// </summary>
        public static readonly ConfigVars Vars = new ConfigVars();
    }

    public class ConfigVars {
        /// <summary> The unit weights are shown in. </summary>
        public UnitOfMessure DisplayWeightUnit { get; set; }
    }
}
