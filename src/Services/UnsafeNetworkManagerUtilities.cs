/*
 * Reflection helpers that call generic methods and build generic types when the type arguments are
 * known only at run time. InvokeAsGeneric closes a static generic method and calls it. The
 * InvokeInstanceAsGeneric overloads find an instance method by name, optionally by exact parameter
 * types, then close it and call it on the object. GetEventDataType reads the single event data
 * type from a generic contract. CreateSingleCallEventHandler uses InvokeAsGeneric to reach a
 * static method of NetworkManagerUtilities. CreateGenericFlatProxy closes a two-parameter generic
 * type over a contract and its event data type, then instantiates it.
 */
namespace WCFCommunications.Module.Services
{
    using System;
    using System.Reflection;
    using System.ServiceModel;
    using WCFCommunications.Interface.Biz_Entities;
    using WCFCommunications.Module.Biz_Entities;

    internal static class UnsafeNetworkManagerUtilities
    {
        internal static object InvokeAsGeneric(MethodInfo method, Type[] genericArgs, params object[] rest)
        {
            method = method.MakeGenericMethod(genericArgs);

            try
            {
                // Invoke wraps exceptions thrown by the target in TargetInvocationException;
                // rethrowing the inner one lets callers catch the real exception type.
                return method.Invoke(null, rest);
            }
            catch (TargetInvocationException ie) { throw ie.InnerException; }
        }

        internal static object InvokeInstanceAsGeneric(object obj, string methodName, Type genericArg, params object[] rest)
        {
            return InvokeInstanceAsGeneric(obj, methodName, new Type[] { genericArg }, rest);
        }

        internal static object InvokeInstanceAsGeneric(object obj, string methodName, Type[] genericArgs, params object[] rest)
        {
            return InvokeInstanceAsGeneric(obj, methodName, genericArgs, null, rest);
        }

        internal static object InvokeInstanceAsGeneric(object obj, string methodName, Type[] genericArgs, Type[] parameterTypes, params object[] rest)
        {
            MethodInfo method;
            if (null == parameterTypes)
            {
                // Public and non-public methods are matched by name alone, so an overloaded name
                // makes GetMethod throw AmbiguousMatchException; passing parameterTypes selects
                // one overload.
                method = obj.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.InvokeMethod);
            }
            else
            {
                method = obj.GetType().GetMethod(methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.InvokeMethod | BindingFlags.ExactBinding,
                    null,
                    parameterTypes,
                    null);
            }

            method = method.MakeGenericMethod(genericArgs);

            // Unlike InvokeAsGeneric, this reaches callers with exceptions from the target still
            // wrapped in TargetInvocationException.
            return method.Invoke(obj, rest);
        }

        internal static Type GetEventDataType<TEventServiceContract>()
        {
            // For example, IGenericReceiver<Quote> yields Quote. A non-generic type gives an empty
            // array and a type with two arguments gives two, and both lead to ArgumentException.
            Type[] genericParameters = typeof(TEventServiceContract).GetGenericArguments();
            if (1 != genericParameters.Length)
            {
                throw new ArgumentException("Expected 1 generic parameter (event data) in the service contract. ContractType = " + typeof(TEventServiceContract).AssemblyQualifiedName + "; GenericArguments = " + genericParameters);
            }
            return genericParameters[0];
        }

        internal static ServiceHost CreateSingleCallEventHandler(Type eventDataType, Type eventServiceType, SimpleServiceDescription eventServiceDescription, NetworkResourceManager resourceManager)
        {
            // The target is looked up as a static non-public method; its two generic arguments are
            // the event data type and the service type, in that order.
            return (ServiceHost)InvokeAsGeneric(
                typeof(NetworkManagerUtilities).GetMethod("CreateSingleCallEventHandler", BindingFlags.Static | BindingFlags.InvokeMethod | BindingFlags.NonPublic),
                new Type[] { eventDataType, eventServiceType },
                new object[] { eventServiceDescription, resourceManager });
        }

        internal static T CreateGenericFlatProxy<T>(Type newType, params object[] args)
        {
            try
            {
                Type serviceContractType = typeof(T);
                Type[] contractEventDataTypes = serviceContractType.GetGenericArguments();
                // newType must be an open generic type with two parameters. For T =
                // IGenericReceiver<Quote>, it is closed as newType<IGenericReceiver<Quote>,
                // Quote>. A non-generic T makes the index fail, and that failure is logged by the
                // last catch.
                Type specializedCallbackProxy = newType.MakeGenericType(new Type[] { serviceContractType, contractEventDataTypes[0] });
                // Non-public constructors are included, and args must fit the parameters of one
                // constructor.
                return (T)Activator.CreateInstance(
                    specializedCallbackProxy,
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.CreateInstance,
                    null,
                    args,
                    null);
            }
            catch (TargetException te) { throw te.InnerException; }
            catch (TargetInvocationException tie) { throw tie.InnerException; }
            catch (Exception ex)
            {
                // Only failures other than TargetException and TargetInvocationException get here.
                // Exceptions thrown inside the constructor are unwrapped by the earlier catches
                // and rethrown without logging.
                NetworkDiagnosticsManager.Instance.LogError("Error on creation of proxy: {0} Exception={1}", newType, ex);
                throw;
            }
        }
    }
}
