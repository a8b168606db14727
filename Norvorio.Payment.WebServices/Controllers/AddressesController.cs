/*
 * Serves a user's addresses over HTTP: listing them, fetching one by external id or by zip code,
 * creating, updating and inactivating. The actions share one shape: queue a log entry built from
 * the controller context, call IAddressService, translate between the Address entity and
 * AddressModel with AutoMapper, queue a result entry and return. The address type is a char on the
 * model and the AddressType enum on the entity; inbound it goes through GetAddressType, and
 * outbound Commercial becomes 'C' and every other value 'R'. DataAccessException is turned into
 * 400 or 500 by GetResultFromDataAccessFailure, other exceptions become 500, and every action
 * flushes the log batch in its finally block.
 */
using AutoMapper;
using Norvorio.Payment.DataAccess;
using Norvorio.Payment.Logs.Entities.Enums;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Entities.Enums;
using Norvorio.Payment.Services.Interfaces;
using Norvorio.Payment.WebServices.Extensions;
using Norvorio.Payment.WebServices.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;
using Newtonsoft.Json;

namespace Norvorio.Payment.WebServices.Controllers
{
    /// <summary>
    /// The {userId} segment of this prefix binds to the userId parameter that every action takes,
    /// so all routes below are scoped to one user.
    /// </summary>
    [RoutePrefix("api/users/{userId}/addresses")]
    public class AddressesController : BaseController
    {
        /// <summary>
        /// Receives the calls for address lookup, insertion, update and inactivation; the
        /// controller itself holds no address state.
        /// </summary>
        private readonly IAddressService _addressService;
        /// <summary>
        /// Entries are queued with AddToBatch during a request and written together by
        /// BatchRegister in each action's finally block.
        /// </summary>
        private readonly ILogService _logService;

        /// <summary>
        /// Both dependencies are supplied from outside, so the service and log sink can be swapped
        /// without touching the actions.
        /// </summary>
        public AddressesController(IAddressService addressService, ILogService logService)
        {
            _addressService = addressService;
            _logService = logService;
        }

        /// <summary>
        /// Obtém os endereços dos usuários
        /// </summary>
        /// <param name="userId">Identificador do usuário</param>
        /// <returns>Status e endereços do usuário</returns>
        [Route, HttpGet]
        public IHttpActionResult Get(string userId)
        {
            // The try/finally wraps every exit path, including the early NotFound, so the queued
            // log entries are always flushed.
            try
            {
                // The context log records URL, route controller and action, method, headers with
                // Authorization filtered out, and the raw request body.
                _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Controller, Categories.Success, $"Obtendo endereços para o usuário {userId}"));

                var result = _addressService.GetAddresses(userId);

                // An empty list is answered with 404 rather than 200 with an empty array.
                if (!result.Any())
                {
                    _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Controller, Categories.Data, $"Endereços encontrado para o usuário ID {userId}", $"Resposta enviada ao usuário 404"));
                    return NotFound();
                }

                // The enum-to-char conversion can't be expressed by the plain collection map, so
                // AfterMap fills AddressType once all models exist.
                var addressModels = Mapper.Map<IEnumerable<AddressModel>>(result, options =>
                {
                    options.AfterMap((source, destination) =>
                    {
                        var models = (IEnumerable<AddressModel>)destination;
                        // Materialized once so the repeated First searches below scan a list
                        // instead of enumerating the service result again for each model.
                        var addresses = ((IEnumerable<Address>)source).ToList();
                        foreach (var model in models)
                        {
                            // Each model is matched back to its entity by ExternalId; for example
                            // an entity with ExternalId "a1" and Type Commercial gives the model
                            // "a1" the value 'C'. If no entity matches, First throws
                            // InvalidOperationException, which the general catch turns into 500;
                            // with duplicate ids the first match wins.
                            model.AddressType = addresses.First((address) => address.ExternalId == model.ExternalId).Type == AddressType.Commercial ? 'C' : 'R';
                        }
                    });
                });
                // The full serialized response is stored in the log entry, so every returned
                // address also lands in the log.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Controller, Categories.Success, $"Endereços obtidos com sucesso para o usuário ID {userId}", JsonConvert.SerializeObject(addressModels)));
                return Ok(addressModels);
            }
            catch (DataAccessException e)
            {
                // This catch must come before the general Exception catch, otherwise C# rejects
                // the unreachable, more specific handler.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Controller, Categories.Failure, $"Falha de acesso a dados ao obter lista de endereços para o usuário {userId}", e.ToString()));
                // An ErrorCode above zero yields 400 with the exception message; zero or below
                // yields 500.
                return this.GetResultFromDataAccessFailure(e);
            }
            catch (Exception e)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Controller, Categories.Failure, $"Falha genérica ao  ao obter lista de endereços para o usuário {userId}", e.ToString()));
                return InternalServerError();
            }
            finally
            {
                // Runs after the return value is chosen, so entries added on success, not-found
                // and failure paths are all written.
                _logService.BatchRegister();
            }
        }

        /// <summary>
        /// Obtém endereço do usuário por ID
        /// </summary>
        /// <param name="userId">Identificador do usuário</param>
        /// <param name="id">Identificador do endereço</param>
        /// <returns>Status e endereço do usuário</returns>
        [Route("{id}"), HttpGet]
        public IHttpActionResult GetById(string userId, string id)
        {
            try
            {
                _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Controller, Categories.Success, $"Obtendo endereço para o usuário {userId} pelo ID externo {id}"));

                // A null result means the user has no address with that external id and is
                // answered with 404.
                var result = _addressService.GetAddress(userId, id);

                if (result is null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Controller, Categories.Data, $"Nenhum endereço encontrado para o usuário {userId} com o ID {id}", $"Resposta enviada ao usuário 404"));
                    return NotFound();
                }

                // Unlike the list action, the type is set directly after mapping because the
                // source entity is at hand.
                var address = Mapper.Map<AddressModel>(result);
                // Any type other than Commercial, including values added to the enum later, is
                // sent as 'R'.
                address.AddressType = result.Type == AddressType.Commercial ? 'C' : 'R';
                // Logged under Categories.Data rather than Success, unlike the list action's
                // success entry.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Controller, Categories.Data, $"Endereço encontrado para o usuário ID {userId}", JsonConvert.SerializeObject(address)));
                return Ok(address);
            }
            catch (DataAccessException e)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Controller, Categories.Failure, $"Falha de acesso a dados ao obter endereço para o usuário {userId} com o ID {id}", e.ToString()));
                return this.GetResultFromDataAccessFailure(e);
            }
            catch (Exception e)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Controller, Categories.Failure, $"Falha genérica ao obter endereço para o usuário {userId} com o ID {id}", e.ToString()));
                return InternalServerError();
            }
            finally
            {
                _logService.BatchRegister();
            }
        }

        /// <summary>
        /// Obtém endereço do usuário por ID
        /// </summary>
        /// <param name="userId">Identificador do usuário</param>
        /// <param name="zipCode">CEP do endereço a ser obtido</param>
        /// <returns>Status e endereço do usuário</returns>
        [Route("zipCode/{zipCode}"), HttpGet]
        public IHttpActionResult GetByZipCode(string userId, string zipCode)
        {
            try
            {
                _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Controller, Categories.Success, $"Obtendo endereço para o usuário {userId} pelo CEP {zipCode}"));

                // The service returns a single address or null for the zip code; null is answered
                // with 404.
                var result = _addressService.GetAddressByZipCode(userId, zipCode);

                if (result is null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Controller, Categories.Data, $"Nenhum endereço encontrado para o usuário {userId} com o CEP {zipCode}", $"Resposta enviada ao usuário 404"));
                    return NotFound();
                }

                var address = Mapper.Map<AddressModel>(result);
                // Same char conversion as GetById: Commercial gives 'C', anything else 'R'.
                address.AddressType = result.Type == AddressType.Commercial ? 'C' : 'R';
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Controller, Categories.Data, $"Endereço encontrado para o usuário ID {userId}", JsonConvert.SerializeObject(address)));
                return Ok(address);
            }
            catch (DataAccessException e)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Controller, Categories.Failure, $"Falha de acesso a dados ao obter endereço para o usuário {userId} com o CEP {zipCode}", e.ToString()));
                return this.GetResultFromDataAccessFailure(e);
            }
            catch (Exception e)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Controller, Categories.Failure, $"Falha genérica ao obter endereço para o usuário {userId} com o CEP {zipCode}", e.ToString()));
                return InternalServerError();
            }
            finally
            {
                _logService.BatchRegister();
            }
        }

        /// <summary>
        /// Adicionar endereço para o usuário informado
        /// </summary>
        /// <param name="userId">Identificador do usuário</param>
        /// <param name="addressModel">Modelo do endereço</param>
        /// <returns>Status e endereço do usuário</returns>
        [Route, HttpPost]
        public IHttpActionResult Post(string userId, [FromBody]AddressModel addressModel)
        {
            try
            {
                _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Controller, Categories.Success, $"Inserindo endereço para o usuário {userId}"));

                // A missing or unreadable body binds to null; it is rejected with 400 before
                // ModelState is consulted.
                if (addressModel is null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Controller, Categories.Data, $"Modelo vazio para novo endereço {userId}"));
                    return BadRequest(Properties.Messages.InvalidModel);
                }

                // ModelState carries the validation results from binding the model, and the whole
                // state is returned so the caller sees each failing field.
                if (!ModelState.IsValid)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Controller, Categories.Data, $"Modelo inválido para novo endereço {userId}", JsonConvert.SerializeObject(addressModel)));
                    return BadRequest(ModelState);
                }
                // AfterMap converts the model's char into the entity's enum; for example 'c' is
                // upper-cased to "C" and becomes Commercial. A char other than R or C throws
                // ArgumentOutOfRangeException, which is not a DataAccessException and so ends in
                // 500.
                var address = Mapper.Map<Address>(addressModel, options =>
                {
                    options.AfterMap((source, destination) =>
                    {
                        ((Address)destination).Type = ((AddressModel)source).AddressType.GetAddressType();

                    });
                }
                );
                // The response below is rebuilt from this same entity after the call, so it
                // reflects whatever the service set on it during insertion.
                _addressService.Include(userId, address);
                // This entry logs the incoming model as sent, not the remapped response.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Controller, Categories.Success, $"Endereços obtidos com sucesso", JsonConvert.SerializeObject(addressModel)));
                // Remapping from the entity replaces the request model, and the type char is
                // recomputed from the stored enum.
                addressModel = Mapper.Map<AddressModel>(address);
                addressModel.AddressType = address.Type == AddressType.Commercial ? 'C' : 'R';
                // Answers 201 with a relative Location built from the entity's ExternalId.
                return Created($"api/users/{userId}/addresses/{address.ExternalId}", addressModel);
            }
            catch (DataAccessException e)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Controller, Categories.Failure, $"Falha de acesso a dados ao inserir endereço para o usuário {userId}", e.ToString()));
                return this.GetResultFromDataAccessFailure(e);
            }
            catch (Exception e)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Controller, Categories.Failure, $"Falha genérica ao inserir endereço para o usuário {userId}", e.ToString()));
                return InternalServerError();
            }
            finally
            {
                _logService.BatchRegister();
            }
        }

        /// <summary>
        /// Atualizar endereço para o usuário informado
        /// </summary>
        /// <param name="userId">Identificador do usuário</param>
        /// <param name="id">Identificador do endereço</param>
        /// <param name="addressModel">Modelo do endereço</param>
        /// <returns>Status e endereço do usuário</returns>
        [Route("{id}"), HttpPut]
        public IHttpActionResult Put(string userId, string id, [FromBody]AddressModel addressModel)
        {
            try
            {
                _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Controller, Categories.Success, $"Atualizando endereço id {id} para o usuário {userId}"));

                if (addressModel is null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Controller, Categories.Data, $"Modelo vazio para atualização do endereço {id} para o usuário {userId}"));
                    return BadRequest(Properties.Messages.InvalidModel);
                }

                if (!ModelState.IsValid)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Controller, Categories.Data, $"Modelo inválido para atualização do endereço {id} para o usuário {userId}"));
                    return BadRequest(ModelState);
                }

                // Unlike Post, the type is assigned after mapping rather than in AfterMap; both
                // paths end with the same enum on the entity.
                var address = Mapper.Map<Address>(addressModel);
                // The route id overrides any ExternalId carried in the body, so the URL always
                // decides which address is updated.
                address.ExternalId = id;
                // An invalid type char throws here, before Update is called, so nothing is changed
                // and the caller gets 500.
                address.Type = addressModel.AddressType.GetAddressType();
                _addressService.Update(userId, address);
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Controller, Categories.Success, $"Endereço {id} atualizado para o usuário {userId}", $"Retornando resultado 202"));
                // Answers 202 with no body; the caller must GET the address to see the stored
                // result.
                return StatusCode(HttpStatusCode.Accepted);
            }
            catch (DataAccessException e)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Controller, Categories.Failure, $"Falha de acesso a dados ao atualizar endereço {id} para o usuário {userId}", e.ToString()));
                return this.GetResultFromDataAccessFailure(e);
            }
            catch (Exception e)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Controller, Categories.Failure, $"Falha genérica ao atualizar endereço {id} para o usuário {userId}", e.ToString()));
                return InternalServerError();
            }
            finally
            {
                _logService.BatchRegister();
            }
        }

        /// <summary>
        /// Removendo endereço do usuário
        /// </summary>
        /// <param name="userId">Identificador do usuário</param>
        /// <param name="id">Identificador do endereço</param>
        /// <returns>Status e endereço do usuário</returns>
        [Route("{id}"), HttpDelete]
        public IHttpActionResult Delete(string userId, string id)
        {
            try
            {
                _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Controller, Categories.Success, $"Inativando endereço id {id} para o usuário {userId}"));
                // Any not-found condition from the service arrives as NoDataFoundException and is
                // handled by the first catch.
                _addressService.Inactivate(userId, id);
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Controller, Categories.Success, $"Endereço {id} desativado para o usuário {userId}", $"Retornando resultado 202"));
                return StatusCode(HttpStatusCode.Accepted);
            }
            catch (Services.Exceptions.NoDataFoundException)
            {
                // This handler queues no log entry of its own; the finally still flushes the
                // context entry queued at the start of the action.
                return NotFound();
            }
            catch (DataAccessException e)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Controller, Categories.Failure, $"Falha de acesso a dados ao inativar endereço {id} para o usuário {userId}", e.ToString()));
                return this.GetResultFromDataAccessFailure(e);
            }
            catch (Exception e)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Controller, Categories.Failure, $"Falha genérica ao inativar endereço {id} para o usuário {userId}", e.ToString()));
                return InternalServerError();
            }
            finally
            {
                _logService.BatchRegister();
            }
        }
    }
}
