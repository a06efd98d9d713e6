using Microsoft.Extensions.Logging;
using System;

namespace LanvoTec.Patterns.Chain
{
    public interface IChainContextFeature
    {
    }

    public interface IContextFailureFeature : IChainContextFeature
    {
        void Log(ILogger logger);
    }

    public class ContextFailureFeature : IContextFailureFeature
    {
        public ContextFailureFeature(string failureMessage, object[] args)
        {
            FailureMessage = failureMessage;
            Args = args;
        }

        public string FailureMessage { get; }

        public object[] Args { get; }

        public void Log(ILogger logger)
        {
            logger.LogError(FailureMessage, Args);
        }
    }

    public class RequiredFeatureFailureFeature : IContextFailureFeature
    {
        public RequiredFeatureFailureFeature(Type featureType)
        {
            FeatureType = featureType;
        }

        public Type FeatureType { get; }

        public void Log(ILogger logger)
        {
            logger.LogError("Required feature {Feature} is missing", FeatureType.Name);
        }
    }

    public class UnhandledExceptionFailureFeature : IContextFailureFeature
    {
        public UnhandledExceptionFailureFeature(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        public void Log(ILogger logger)
        {
            logger.LogError(Exception, "Unhandled exception in chain: {Message}", Exception.Message);
        }
    }
}
