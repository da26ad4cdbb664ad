/*
 * Copies SQL capture settings from a DotNetAgentConfig into editable properties. A null
 * configuration leaves every value at its type default.
 */
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Config;

namespace DotNetAgent.SettingsUI.Model
{
    public class SqlConfigModel : SubConfigModel, ISqlConfig
    {
        public SqlConfigModel(DotNetAgentConfig config) : base(config) { Initialize(); }
        /// <summary>
        /// Initialize the model from the agent configuration.
        /// </summary>
        protected override void Initialize()
        {
            if (configModel != null)
            {
                CanCaptureSql = configModel.CanCaptureSql;
                CanRemoveQueryLiterals = configModel.CanRemoveQueryLiterals;
                // Divided by 1000 as a float, so a stored 500 becomes 0.5.
                SqlTraceT = configModel.SqlTraceT / 1000f;
                TransactionTraceSqlParameterize = configModel.TransactionTraceSqlParameterize;
                ShowAbnormalQueries = configModel.ShowAbnormalQueries;
            }

        }

        /* Options For Enabling/Disabling Logging of SQL Trace */
        public bool CanCaptureSql { get; set; }
        public bool CanRemoveQueryLiterals { get; set; }
        public float SqlTraceT { get; set; }
        /* To Removing Parameters in Transaction Trace */
        public bool TransactionTraceSqlParameterize { get; set; }
        public bool ShowAbnormalQueries { get; set; }
    }
}
