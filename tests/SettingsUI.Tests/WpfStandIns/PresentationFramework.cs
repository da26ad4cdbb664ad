// Test-only stand-in for the WPF assembly PresentationFramework, which Mono lacks: the validation rule types and the
// application resources that the settings program's KeyValidationRule uses. Copied beside the tests, never shipped.
using System.Collections;
using System.Globalization;
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows
{
    public class ResourceDictionary
    {
        private readonly Hashtable items = new Hashtable();

        public object this[object key]
        {
            get { return items[key]; }
            set { items[key] = value; }
        }
    }

    public class Application
    {
        // As in WPF, the first application made is the current one.
        public Application()
        {
            if (Current == null) Current = this;
            Resources = new ResourceDictionary();
        }

        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get; set; }
    }
}

namespace System.Windows.Controls
{
    public class ValidationResult
    {
        public ValidationResult(bool isValid, object errorContent)
        {
            IsValid = isValid;
            ErrorContent = errorContent;
        }

        public bool IsValid { get; private set; }

        public object ErrorContent { get; private set; }
    }

    public abstract class ValidationRule
    {
        public abstract ValidationResult Validate(object value, CultureInfo cultureInfo);
    }
}
