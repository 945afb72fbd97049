/*
 * Wraps every kind of gRPC server call: unary, client-streaming, server-streaming and duplex. Each
 * handler logs the method name and the request or response at debug level, then passes the call on
 * to the base Interceptor. Any exception thrown by the service is turned into an RpcException
 * whose status detail is the exception serialized to JSON with Newtonsoft. A client therefore
 * receives the exception's contents as text rather than a bare internal error.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Core.Interceptors;
using Newtonsoft.Json;
using NLog;

namespace OBNELIN.ScanfieldCalibrator.Device
{
    public class ExceptionInterceptor : Interceptor
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Always throws. The status code is always Internal, even when the caught exception is
        /// itself an RpcException with another code. The original exception goes along as the
        /// status's debug exception. The context parameter is not used.
        /// </summary>
        private static void ThrowRpcException(Exception exception, ServerCallContext context)
        {
            string serialized;
            using (StringWriter stringWriter = new())
            {
                var serializer = new JsonSerializer();
                serializer.Serialize(stringWriter, exception);
                stringWriter.Flush();
                serialized = stringWriter.ToString();
            }
            _logger.Error("RpcException.Status.Detail: '" + serialized + "'");
            throw new RpcException(new Status(StatusCode.Internal, serialized, exception));
        }

        /// <summary>
        /// Awaiting the base handler inside the try is what lets exceptions from an async service
        /// method reach this catch.
        /// </summary>
        public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(TRequest request, ServerCallContext context, UnaryServerMethod<TRequest, TResponse> continuation)
        {
            try
            {
                _logger.Debug("RX1: {0}( {1} )", context.Method, request);
                var response = await base.UnaryServerHandler(request, context, continuation);
                _logger.Debug("TX1: {0}( {1} )", context.Method, response);
                return response;
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "TX1: " + context.Method);
                ThrowRpcException(exception, context);
            }
            // C# requires every path of a value-returning method to end in return or throw, and it
            // cannot see that ThrowRpcException never returns. This line only satisfies that rule.
            throw new Exception("This line should never be executed!!");
        }

        public override async Task<TResponse> ClientStreamingServerHandler<TRequest, TResponse>(IAsyncStreamReader<TRequest> requestStream, ServerCallContext context, ClientStreamingServerMethod<TRequest, TResponse> continuation)
        {
            try
            {
                _logger.Debug("RX2: {0}( MW_TODO )", context.Method);
                var response = await base.ClientStreamingServerHandler(requestStream, context, continuation);
                _logger.Debug("TX2: {0}( {1} )", context.Method, response);
                return response;
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "TX2: " + context.Method);
                ThrowRpcException(exception, context);
            }
            throw new Exception("This line should never be executed!!");
        }

        public override async Task ServerStreamingServerHandler<TRequest, TResponse>(TRequest request, IServerStreamWriter<TResponse> responseStream, ServerCallContext context, ServerStreamingServerMethod<TRequest, TResponse> continuation)
        {
            try
            {
                _logger.Debug("RX3: {0}( {1} )", context.Method, request);
                await base.ServerStreamingServerHandler(request, responseStream, context, continuation);
                // Logs the stream writer object itself, not the messages written to it.
                _logger.Debug("TX3: {0}( {1} )", context.Method, responseStream);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "TX3: " + context.Method);
                ThrowRpcException(exception, context);
            }
        }

        public override async Task DuplexStreamingServerHandler<TRequest, TResponse>(IAsyncStreamReader<TRequest> requestStream, IServerStreamWriter<TResponse> responseStream, ServerCallContext context, DuplexStreamingServerMethod<TRequest, TResponse> continuation)
        {
            try
            {
                _logger.Debug("RX4: {0}( MW_TODO )", context.Method);
                await base.DuplexStreamingServerHandler(requestStream, responseStream, context, continuation);
                _logger.Debug("TX4: {0}( {1} )", context.Method, responseStream);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "TX4: " + context.Method);
                ThrowRpcException(exception, context);
            }
        }
    }
}
