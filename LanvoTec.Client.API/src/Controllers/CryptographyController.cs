/*
 * Exposes the cryptography service as two POST actions, Cryptography/Encrypt and
 * Cryptography/Decrypt, each binding its DTO from the request body. The service returns a success
 * flag together with the result DTO. The controller sends the DTO with 200 when the flag is set,
 * and otherwise a 400 carrying a short failure message.
 */
using Helpers.ExceptionResults;
using LanvoTec.Client.API.Services.Cryptography;
using LanvoTec.Services.DigitalPlaformClient.Dto;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;

namespace LanvoTec.Client.API.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class CryptographyController : ControllerBase
    {
        private ICryptographyService _cryptographyService;

        public CryptographyController(ICryptographyService cryptographyService)
        {
            _cryptographyService = cryptographyService;
        }

        [HttpPost]
        [Route("Encrypt")]
        [ProducesResponseType(typeof(EncryptedMessageDto), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> Encrypt([FromBody] MessageDto messageDto)
        {
            // The flag alone decides the response; the returned DTO is discarded when the flag is
            // false.
            var (IsValid, encryptedMessageDto) = await _cryptographyService.EncryptMessage(messageDto);
            if (!IsValid)
            {
                return BadRequest(HealthResults.BadGatewayFix("Encryption failed."));
            }

            return Ok(encryptedMessageDto); 
        }

        [HttpPost]
        [Route("Decrypt")]
        [ProducesResponseType(typeof(MessageDto), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> Decrypt([FromBody] EncryptedMessageDto encryptedMessageDto)
        {
            // Mirrors Encrypt: a false flag yields 400 with the decryption failure text.
            var (IsValid, messageDto) = await _cryptographyService.DecryptMessage(encryptedMessageDto);

            if (!IsValid)
            {
                return BadRequest(HealthResults.BadGatewayFix("Decryption failed."));
            }

            return Ok(messageDto);
        }
    }
}
