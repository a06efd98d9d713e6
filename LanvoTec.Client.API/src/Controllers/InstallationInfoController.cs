using System.Threading.Tasks;
using LanvoTec.Client.API.Repositories;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace LanvoTec.Client.API.Controllers
{
    /// <summary>
    /// The installation id and the newest rotating private key, as plain text.
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    public class InstallationInfoController : ControllerBase
    {
        private readonly InstallationRepository _installationRepository;

        public InstallationInfoController(InstallationRepository installationRepository)
        {
            _installationRepository = installationRepository;
        }

        [HttpGet("installationId")]
        [ProducesResponseType(typeof(string), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public async Task<IActionResult> GetInstallationId()
        {
            var installation = await _installationRepository.GetInstallation();
            if (installation == null)
            {
                return NotFound();
            }

            return Ok(installation.InstallationId.ToString());
        }

        [HttpGet("privatekey")]
        [ProducesResponseType(typeof(string), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public async Task<IActionResult> GetPrivateKey()
        {
            var rotatingKey = await _installationRepository.GetLatestRotatingKey();
            if (rotatingKey == null)
            {
                return NotFound();
            }

            return Ok(rotatingKey.PrivateKey);
        }
    }
}
