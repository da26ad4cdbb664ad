/*
 * SQL capture settings: capture and literal-removal switches, a float trace threshold, and
 * parameterize and abnormal-query flags.
 */
namespace DotNetAgent.BasicTypes.Config
{
    public interface ISqlConfig
    {
        bool CanCaptureSql { get; }

        bool CanRemoveQueryLiterals { get; }

        float SqlTraceT { get; }

        bool TransactionTraceSqlParameterize { get; }

        bool ShowAbnormalQueries { get; }
    }
}
