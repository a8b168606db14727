/*
 * Web API controller for user records under api/users: list, fetch by external id or fiscal
 * document, create, update and inactivate. Every action follows the same shape: it adds entries to
 * the log service's batch as it goes, calls IUserService, maps between User and UserModel with
 * AutoMapper, and calls BatchRegister in a finally block so the batch is registered on every exit
 * path. The document lookup and the three write actions read the client key request header and
 * answer 401 when it is absent. Data access failures are turned into results by
 * GetResultFromDataAccessFailure, and other exceptions become 500.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using Newtonsoft.Json;
using Norvorio.Payment.Logs.Entities.Enums;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Services.Exceptions;
using Norvorio.Payment.Services.Interfaces;
using Norvorio.Payment.WebServices.Extensions;
using Norvorio.Payment.WebServices.Models;
using Norvorio.Payment.WebServices.Properties;

namespace Norvorio.Payment.WebServices.Controllers
{
    /// <summary>
    /// Controle de usuário
    /// </summary>
    [RoutePrefix("api/users")]
    public class UsersController : BaseController
    {
        /// <summary>
        /// Each action adds entries with AddToBatch as it progresses and calls BatchRegister once,
        /// in its finally block.
        /// </summary>
        private readonly ILogService _logService;

        /// <summary>
        /// All user lookups and changes go through this service; the controller itself only
        /// validates, maps and logs.
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// Both dependencies arrive through the constructor and are not null-checked here.
        /// </summary>
        public UsersController(IUserService userService, ILogService logService)
        {
            _userService = userService;
            _logService = logService;
        }


        /// <summary>
        /// Obtém uma lista de usuários
        /// </summary>
        /// <returns>Lista de usuários</returns>
        [Route("")]
        [HttpGet]
        public IHttpActionResult Get()
        {
            try
            {
                // LogWrite comes from the base controller; only Get writes through it in addition
                // to the batched entries.
                LogWrite("Iniciando requisição de lista de usuários.");
                _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Rest, Categories.Request,
                    "Iniciando requisição de lista de usuários."));

                var users = _userService.GetUsers();

                // An empty list is answered with 404, not with 200 and an empty array.
                if (!users.Any())
                {
                    LogWrite("Nenhuhm usuário registrado no sistema.");
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Rest, Categories.Response, 
                        "Nenhuhm usuário registrado no sistema."));
                    return NotFound();
                }

                var result = AutoMapper.Mapper.Map<IEnumerable<UserModel>>(users);

                LogWrite("Resposta enviada com sucesso");
                // Success entries carry the serialized response body and, in every action here,
                // use the Request category.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Rest, Categories.Request,
                    "Resposta enviada com sucesso", JsonConvert.SerializeObject(result)));
                return Ok(result);
            }
            catch (DataAccess.DataAccessException dataAccessException)
            {
                LogWrite("Falha de acesso a dados ao obter lista de usuários");
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Rest, Categories.UnknownException,
                    "Falha de acesso a dados ao obter lista de usuários", dataAccessException.ToString()));
                // DataAccessException is caught before the general handler, so its response comes
                // from the extension method instead of a plain 500.
                return this.GetResultFromDataAccessFailure(dataAccessException);
            }
            catch (Exception exception)
            {
                LogWrite("Falha genérica ao obter lista de usuários");
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Rest, Categories.UnknownException, 
                    "Falha genérica ao obter lista de usuários", exception.ToString()));
                return InternalServerError();
            }
            finally
            {
                // Runs after every return and every caught exception, so entries added on any path
                // are registered in one call per request.
                _logService.BatchRegister();
            }
        }

        /// <summary>
        /// Obtém um usuário pelo ID Externo
        /// </summary>
        /// <param name="id">ID Externo do usuário</param>
        /// <returns></returns>
        [Route("{id}")]
        [HttpGet]
        public IHttpActionResult GetById(string id)
        {
            try
            {
                _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Rest, Categories.Request,
                    $"Iniciando requisição para o usuário #{id}"));


                // Unlike the other lookups, this one reads no client key; the route id goes
                // straight to the service.
                var user = _userService.GetUser(id);

                // A null user gives 404, with the id recorded in the log entry.
                if (user == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Rest, Categories.Response,
                        "Usuário não encontrado", $"Usuário com o ID {id} não existe existe ou está inativo."));
                    return NotFound();
                }


                // The response is the mapped model, never the User entity itself.
                var userModel = AutoMapper.Mapper.Map<UserModel>(user);

                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Rest, Categories.Request,
                    $"Usuário com ID {id} encontrado", JsonConvert.SerializeObject(userModel)));
                return Ok(userModel);
            }
            catch (DataAccess.DataAccessException dataAccessException)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Rest, Categories.UnknownException,
                    $"Falha de acesso a dados ao obter usuário pelo ID {id}", dataAccessException.ToString()));
                return this.GetResultFromDataAccessFailure(dataAccessException);
            }
            catch (Exception exception)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Rest, Categories.UnknownException,
                    $"Falha genérica ao obter usuário pelo ID {id}", exception.ToString()));
                return InternalServerError();
            }
            finally
            {
                _logService.BatchRegister();
            }
        }

        /// <summary>
        /// Obtém um usuário pelo documento
        /// </summary>
        /// <param name="fiscalDocument">Documento fiscal</param>
        /// <returns></returns>
        [HttpGet]
        [Route("documents/{fiscalDocument}")]
        public IHttpActionResult GetByDocument(string fiscalDocument)
        {
            try
            {
                _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Rest, Categories.Request,
                    $"Iniciando requisição para o usuário pelo documento {fiscalDocument}"));

                IEnumerable<string> clientValues;
                // Takes the first value of the client key header; a missing header gives null and
                // is rejected, but an empty value is passed on.
                var saleKey = this.Request.Headers.TryGetValues("Norvorio-Payment-Client", out clientValues) ? clientValues.FirstOrDefault() : null;
                if(saleKey == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateFailureLogFromContext(Layers.Rest,
                        "Chave de venda não encontrada para o cadastro de usuário", new SaleConfigurationNotFound()));
                    // 401 with an empty set of authentication challenges.
                    return Unauthorized(new AuthenticationHeaderValue[] { });
                }

                // Both the sale key and the document number go to the service.
                var user = _userService.GetUserByFiscalDocument(saleKey, fiscalDocument);

                if (user == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Rest, Categories.Response,
                        "Usuário não encontrado", $"Usuário com o documento {fiscalDocument} não existe ou está inativo."));
                    return NotFound();
                }

                var userModel = AutoMapper.Mapper.Map<UserModel>(user);

                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Rest, Categories.Request,
                    $"Usuário com documento {fiscalDocument} encontrado", JsonConvert.SerializeObject(userModel)));
                return Ok(userModel);
            }
            catch (DataAccess.DataAccessException dataAccessException)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Rest, Categories.UnknownException,
                    $"Falha de acesso a dados ao obter usuário pelo documento {fiscalDocument}", dataAccessException.ToString()));
                return this.GetResultFromDataAccessFailure(dataAccessException);
            }
            catch (Exception exception)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Rest, Categories.UnknownException,
                    $"Falha genérica ao obter usuário pelo documento {fiscalDocument}", exception.ToString()));
                return InternalServerError();
            }
            finally
            {
                _logService.BatchRegister();
            }
        }

        /// <summary>
        /// Gravar um novo usuário
        /// </summary>
        /// <param name="userModel">Informações do usuário</param>
        /// <returns></returns>
        [Route("")]
        [HttpPost]
        public IHttpActionResult Post(UserModel userModel)
        {
            try
            {
                _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Rest, Categories.Request,
                    "Iniciando o cadastro de usuário"));

                IEnumerable<string> clientValues;
                // The key check comes before the null and ModelState checks, so a request without
                // the header gets 401 even when its body is also invalid.
                var saleKey = this.Request.Headers.TryGetValues("Norvorio-Payment-Client", out clientValues) ? clientValues.FirstOrDefault() : null;
                if (saleKey == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateFailureLogFromContext(Layers.Rest,
                        "Chave de venda não encontrada para o cadastro de usuário", new SaleConfigurationNotFound()));
                    return Unauthorized(new AuthenticationHeaderValue[] { });
                }

                // A body that binds to null gets its own 400 with the InvalidModel message,
                // separate from ModelState errors.
                if (userModel == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Rest, Categories.Response,
                        "Falha no cadastro de usuário modelo vazio"));
                    return this.BadRequest(Messages.InvalidModel);
                }

                // ModelState carries the results of the validation attributes on UserModel's
                // members; a failure returns those errors in the 400 body.
                if (!ModelState.IsValid)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Rest, Categories.Response,
                        "Falha no cadastro de usuário modelo inválido"));
                    return this.BadRequest(ModelState);
                }

                // The model is mapped to the entity, the service includes it under the sale key,
                // and the same entity is mapped back, so any values the service sets on it reach
                // the response.
                var userParameter = AutoMapper.Mapper.Map<User>(userModel);
                _userService.Include(saleKey, userParameter);

                userModel = AutoMapper.Mapper.Map<UserModel>(userParameter);


                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Rest, Categories.Request,
                    $"Usuário com documento fiscal {userModel.FiscalDocument} incluido com sucesso.", JsonConvert.SerializeObject(userModel)));
                // The Location value is the collection route, not a route to the new user.
                return Created("api/users", userModel);
            }
            catch (DataAccess.DataAccessException dataAccessException)
            {
                // userModel may be null when an exception reaches here, so the log falls back to
                // "N/I" for the document.
                _logService.AddToBatch(ControllerContext.CreateFailureLogFromContext(Layers.Rest, 
                    $"Falha de acesso a dados ao incluir usuário Documento fiscal: {userModel?.FiscalDocument ?? "N/I"}", dataAccessException));
                return this.GetResultFromDataAccessFailure(dataAccessException);
            }
            catch (Exception exception)
            {
                _logService.AddToBatch(ControllerContext.CreateFailureLogFromContext(Layers.Rest,
                    $"Falha genérica ao incluir usuário Documento fiscal: {userModel?.FiscalDocument ?? "N/I"}", exception));
                return InternalServerError();
            }
            finally
            {
                _logService.BatchRegister();
            }
        }

        /// <summary>
        /// Atualiza um usuário
        /// </summary>
        /// <param name="id">ID Externo do usuário</param>
        /// <param name="userModel">Estrutura com informações do usuário</param>
        /// <returns></returns>
        [Route("{id}")]
        [HttpPut]
        public IHttpActionResult Put(string id, [FromBody]UserModel userModel)
        {
            try
            {
                _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Rest, Categories.Request,
                    "Iniciando atualização de usuário"));

                IEnumerable<string> clientValues;
                // Same header read as Post, for the same reasons and with the same 401 outcome.
                var saleKey = this.Request.Headers.TryGetValues("Norvorio-Payment-Client", out clientValues) ? clientValues.FirstOrDefault() : null;
                if (saleKey == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateFailureLogFromContext(Layers.Rest,
                        "Chave de venda não encontrada para o cadastro de usuário", new SaleConfigurationNotFound()));
                    return Unauthorized(new AuthenticationHeaderValue[] { });
                }

                if (userModel == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Rest, Categories.Response,
                        "Falha na atualização de usuário. Modelo vazio"));
                    return this.BadRequest(Messages.InvalidModel);
                }

                if (!ModelState.IsValid)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Rest, Categories.Response,
                        "Falha na atualização de usuário. Modelo inválido"));
                    return this.BadRequest(ModelState);
                }

                // AfterMap overwrites ExternalId with the route id, so the route decides which
                // user is updated, whatever the body holds.
                var userParameter = AutoMapper.Mapper.Map<User>(userModel,
                    options => options.AfterMap((source, destination) => ((User)destination).ExternalId = id));
                _userService.Update(saleKey, userParameter);

                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Rest, Categories.Request,
                    "Atualização de usuário realizada com sucesso", JsonConvert.SerializeObject(userModel)));
                // The update answers 202 Accepted with no body.
                return StatusCode(HttpStatusCode.Accepted);
            }
            catch (NoDataFoundException)
            {
                // This handler adds no log entry, but the finally block still registers the
                // entries added earlier in the request.
                return NotFound();
            }
            catch (DataAccess.DataAccessException dataAccessException)
            {
                // NoDataFoundException is caught above this handler, so a missing user gives 404
                // here, not the data access result.
                _logService.AddToBatch(ControllerContext.CreateFailureLogFromContext(Layers.Rest,
                    $"Falha de acesso a dados ao atualizar usuário Documento fiscal: {userModel?.FiscalDocument ?? "N/I"}", dataAccessException));
                return this.GetResultFromDataAccessFailure(dataAccessException);
            }
            catch (Exception exception)
            {
                _logService.AddToBatch(ControllerContext.CreateFailureLogFromContext(Layers.Rest,
                    $"Falha genérica ao atualizar usuário Documento fiscal: {userModel?.FiscalDocument ?? "N/I"}", exception));
                return InternalServerError();
            }
            finally
            {
                _logService.BatchRegister();
            }
        }

        /// <summary>
        /// Remove um usuário
        /// </summary>
        /// <param name="id">ID Externo do usuário</param>
        /// <returns></returns>
        [Route("{id}")]
        [HttpDelete]
        public IHttpActionResult Delete(string id)
        {
            try
            {
                _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Rest, Categories.Request,
                    "Iniciando inativação de usuário"));

                IEnumerable<string> clientValues;
                // The header read and 401 path match Post and Put; only the logged message
                // differs.
                var saleKey = this.Request.Headers.TryGetValues("Norvorio-Payment-Client", out clientValues) ? clientValues.FirstOrDefault() : null;
                if (saleKey == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateFailureLogFromContext(Layers.Rest,
                        "Chave de venda não encontrada para a inativação de usuário", new SaleConfigurationNotFound()));
                    return Unauthorized(new AuthenticationHeaderValue[] { });
                }

                // No body or model validation happens here; only the route id and sale key are
                // sent to the service.
                _userService.Inactivate(saleKey, id);

                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Rest, Categories.Request,
                    "Iniciando inativação de usuário", $"Usuário com o ID Externo {id} foi inativado."));
                // Inactivation answers 202 Accepted, like Put.
                return StatusCode(HttpStatusCode.Accepted);
            }
            catch (DataAccess.DataAccessException dataAccessException)
            {
                _logService.AddToBatch(ControllerContext.CreateFailureLogFromContext(Layers.Rest,
                    $"Falha de acesso a dados ao inativar usuário ID Externo: {id}", dataAccessException));
                return this.GetResultFromDataAccessFailure(dataAccessException);
            }
            catch (NoDataFoundException noDataFoundException)
            {
                // This catch follows the DataAccessException handler. C# only compiles that order
                // if NoDataFoundException does not derive from DataAccessException, so the two
                // handlers never overlap.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Rest,
                    Categories.Response, $"Falha ao obter informações do usuário ID Externo: {id}", noDataFoundException.ToString()));
                return NotFound();
            }
            catch (Exception exception)
            {
                _logService.AddToBatch(ControllerContext.CreateFailureLogFromContext(Layers.Rest,
                    $"Falha genérica ao inativar usuário ID Externo: {id}", exception));
                return InternalServerError();
            }
            finally
            {
                _logService.BatchRegister();
            }
        }

    }
}
