// Stand-in for the test-executive host's test side (IDEA.CommonModels.Interfaces,
// IDEA.TestExecutive.Core.*, IDEA.Utilities): the current model and its parameters, the dialog
// service, the test-method package base, the package descriptor that runs a step by name, the
// service registry, and the step input and result. The host program itself is not rebuilt.
using System.Globalization;
using System.Reflection;
using IDEA.CommonModels.Interfaces;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.Core.Models.Tests;

namespace IDEA.CommonModels.Interfaces
{
    public interface ITEReadableModel
    {
        int Id { get; }
        string Name { get; }
    }

    public interface ITEModelDataProvider
    {
        ITEReadableModel? GetCurrentModel();

        /// <summary>
        /// The current model's value in the column, empty when absent.
        /// </summary>
        string ReadModelParameters(string columnName);
    }
}

namespace IDEA.CommonModels
{
    public class TEReadableModel : ITEReadableModel
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public Dictionary<string, string> Parameters { get; init; } = [];
    }

    public class TEModelDataProvider : ITEModelDataProvider
    {
        public TEReadableModel? CurrentModel { get; set; }

        public ITEReadableModel? GetCurrentModel() => CurrentModel;

        public string ReadModelParameters(string columnName)
            => CurrentModel?.Parameters.GetValueOrDefault(columnName) ?? string.Empty;
    }
}

namespace IDEA.TestExecutive.Core.Interfaces
{
    public interface ITestExecDialogService
    {
        void RaiseProgressDialog(string title, string message);
        bool AskUser(string title, string question);
    }

    public interface ITestPackageDescriptor
    {
        StepExecutionResult RunStep(string stepName, StepExecutionInput input);
    }

    public class ConsoleDialogService : ITestExecDialogService
    {
        public void RaiseProgressDialog(string title, string message)
            => Console.WriteLine($"[{title}] {message}");

        /// <summary>
        /// True when the answer read from the console starts with y.
        /// </summary>
        public bool AskUser(string title, string question)
        {
            Console.WriteLine($"[{title}] {question} (y/n)");
            return Console.ReadLine()?.Trim().StartsWith('y') == true;
        }
    }
}

namespace IDEA.TestExecutive.Core.Models
{
    /// <summary>
    /// The step's parameters by name, as the host's grid holds them (text).
    /// </summary>
    public class StepExecutionInput
    {
        public Dictionary<string, string> Parameters { get; init; } = [];

        /// <summary>
        /// The parameter converted to the default's type, or the default when it is absent.
        /// </summary>
        public T GetStepParameterValueOrDefault<T>(string name, T defaultValue)
            => Parameters.TryGetValue(name, out var value)
                ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;

        public T GetStepParameterValue<T>(string name, T defaultValue)
            => GetStepParameterValueOrDefault(name, defaultValue);
    }

    public record StepExecutionResult(bool Passed, string Message)
    {
        public static StepExecutionResult CreatePassedResult(string message = "") => new(true, message);

        public static StepExecutionResult CreateFailedResult(string message) => new(false, message);

        public static StepExecutionResult CreateAutoResult(bool passed, string message) => new(passed, message);
    }
}

namespace IDEA.TestExecutive.Core.Models.Tests
{
    public abstract class TestMethodPackageBase
    {
        /// <summary>
        /// The zero-based nest the package's steps run on.
        /// </summary>
        public int Nest { get; set; }
        public ITEModelDataProvider ModelProvider { get; set; } = null!;

        public abstract ITestPackageDescriptor GetTestMethodPackageDescriptor();
    }

    /// <summary>
    /// Runs a step: the package's public method of that name, with the step's input.
    /// </summary>
    public class TestPackageDescriptor(Type packageType, TestMethodPackageBase package) : ITestPackageDescriptor
    {
        public StepExecutionResult RunStep(string stepName, StepExecutionInput input)
        {
            var method = packageType.GetMethod(stepName, BindingFlags.Public | BindingFlags.Instance)
                         ?? throw new MissingMethodException(packageType.Name, stepName);
            return (StepExecutionResult)method.Invoke(package, [input])!;
        }
    }
}

namespace IDEA.TestExecutive.Core.Test
{
    public static class ServiceManager
    {
        private static readonly Dictionary<Type, object> services = [];

        public static void RegisterService<T>(T service) where T : notnull
            => services[typeof(T)] = service;

        public static T GetRegisteredService<T>()
            => (T)services[typeof(T)];
    }
}

namespace IDEA.Utilities
{
    public static class CharExtensions
    {
        /// <summary>
        /// The value of a hex digit.
        /// </summary>
        public static int GetCharValue(this char c)
            => int.Parse(c.ToString(), NumberStyles.HexNumber);
    }
}
