/*
 * Handles live-link notifications whose topic starts with "CarrierDetection" and republishes them
 * through MediatR as a typed CarrierDetectionConfigurationMessage. The change type comes from the
 * text after the first dot in the topic. For deletions, the message body is parsed as a Guid and
 * only the Id is sent. For everything else, including unknown suffixes, the body is deserialized
 * as a full CarrierDetectionInfo. Parse and publish failures are logged and not rethrown.
 */
using System;
using System.Threading.Tasks;
using MediatR;
using Microsoft.Extensions.Logging;
using LanvoTec.Client.API.Infrastructure.Messages;
using Microsoft.Extensions.Configuration;
using LanvoTec.Client.API.Model;
using LanvoTec.Client.API.Exceptions;
using LanvoTec.Data.Common.Json;
using InstallationInfoModel = LanvoTec.Client.API.Model.InstallationInfo;
using System.Threading;

namespace LanvoTec.Client.API.Infrastructure.MessageHandlers 
{
    public class CarrierDetectionConfigurationMessagePublisher : INotificationHandler<LiveLinkNotificationMessage>
    {
        private readonly IMediator _mediator;
        private readonly IJsonSerializer _jsonSerializer;

        private readonly ILogger<CarrierDetectionConfigurationMessagePublisher> _logger;

        public CarrierDetectionConfigurationMessagePublisher(
            IMediator mediator,
            IJsonSerializer jsonSerializer,
            ILogger<CarrierDetectionConfigurationMessagePublisher> logger)
        {
            _logger = logger;
            _mediator = mediator;
            _jsonSerializer = jsonSerializer;
        }

        public async Task Handle(
            LiveLinkNotificationMessage notification, CancellationToken cancellationToken)
        {
            if (notification?.Topic.StartsWith("CarrierDetection") == false)
            {
                return;
            }
            
            // Example: in "CarrierDetection.Created" the dot is at index 16, so the suffix is
            // "Created". With no dot, IndexOf returns -1 and Substring(0) yields the whole topic,
            // which maps to Unknown.
            var topicIdx = notification?.Topic.IndexOf('.');
            string  type = notification?.Topic.Substring(topicIdx!.Value + 1) ?? string.Empty;
            
            // Matching is exact and case-sensitive; any other suffix becomes Unknown but is still
            // deserialized and published below.
            var changeType = type switch
            {
                "Created" => ConfigurationChangeType.Added,
                "Changed" => ConfigurationChangeType.Changed,
                "Deleted" => ConfigurationChangeType.Deleted,
                _ => ConfigurationChangeType.Unknown
            };
            
            try
            {
                if (changeType != ConfigurationChangeType.Deleted)
                {
                    var carrierDetection = _jsonSerializer.Deserialize<InstallationInfoModel.CarrierDetectionInfo>(notification.Message);
                    var message = new CarrierDetectionConfigurationMessage(changeType, carrierDetection);
                    await _mediator.Publish(message).ConfigureAwait(false);
                    return;
                }

                // A deletion body holds just the id, so only Id is filled in. Guid.Parse throws on
                // any other text, which lands in the catch below.
                var carrierDetectionMessageOnlyWithId = new InstallationInfoModel.CarrierDetectionInfo()
                {
                    Id = Guid.Parse(notification!.Message),
                };

                var deleteMessage = new CarrierDetectionConfigurationMessage(ConfigurationChangeType.Deleted, carrierDetectionMessageOnlyWithId);
                await _mediator.Publish(deleteMessage).ConfigureAwait(false);
            } 
            catch (Exception exception)
            {
                // Only the exception message is logged, without a stack trace, and nothing is
                // rethrown, so a bad payload does not propagate out of Handle.
                _logger.LogError("An error occurred while converting carrier detection message: {Error}", exception.Message);
            }            
        }
    }
}
