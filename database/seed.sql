-- Seed of PAYMENTSDB, re-runnable (fixed keys). Loaded by scripts/db.sh.
-- One sale client and configuration per gateway mode. The Norvorio-Payment-Client header carries CLIENTID
-- (= SALECLIENTKEY); NotificationsController's Basic authentication takes CLIENTID:CLIENTSECRET:
--   stone-client / stone-secret           mundipagg-client / mundipagg-secret     cielo-client / cielo-secret
--   getnet-client / getnet-secret         mercadopago-client / mercadopago-secret picpay-client / picpay-secret
INSERT INTO CONFIGURATIONS (CONFIGURATIONID, CLIENTID, CLIENTSECRET, MERCHANTKEY, ACLIENTID, ACLIENTSECRET, DESCRIPTION,
  AQUIRERURL, OAUTHURL, CARDTOKENURL, SALECLIENTID, ACCESSTOKEN, CSMID) VALUES
  (1, 'stone-client', 'stone-secret', '6d1f2a3b-0000-4000-8000-000000000001', NULL, NULL, 'stone|Stone',
   'http://127.0.0.1:8091/stone', NULL, NULL, 1, NULL, 1),
  (2, 'mundipagg-client', 'mundipagg-secret', 'sk_test_mundipagg', NULL, NULL, 'mundipagg|MundiPagg',
   'http://127.0.0.1:8091/mundipagg', NULL, NULL, 2, NULL, 2),
  (3, 'cielo-client', 'cielo-secret', 'cielo-merchant-key', '6d1f2a3b-0000-4000-8000-000000000003', NULL, 'cielo|Cielo',
   'http://127.0.0.1:8091/cielo', NULL, NULL, 3, NULL, 3),
  (4, 'getnet-client', 'getnet-secret', '6d1f2a3b-0000-4000-8000-000000000004', 'getnet-client-id', 'getnet-client-secret',
   'getnet|Getnet', 'http://127.0.0.1:8091/getnet', 'http://127.0.0.1:8091/getnet/auth/oauth/v2/token',
   'http://127.0.0.1:8091/getnet/v1/tokens/card', 4, NULL, 4),
  (5, 'mercadopago-client', 'mercadopago-secret', NULL, NULL, NULL, 'mercadopago|MercadoPago',
   'http://127.0.0.1:8091/', NULL, NULL, 5, 'TEST-mercadopago-access-token', 5),
  (6, 'picpay-client', 'picpay-secret', NULL, NULL, NULL, 'picpay|PicPay',
   'http://127.0.0.1:8091/picpay', NULL, NULL, 6, 'picpay-token', 6)
  ON DUPLICATE KEY UPDATE CLIENTID = VALUES(CLIENTID), CLIENTSECRET = VALUES(CLIENTSECRET), MERCHANTKEY = VALUES(MERCHANTKEY),
    ACLIENTID = VALUES(ACLIENTID), ACLIENTSECRET = VALUES(ACLIENTSECRET), DESCRIPTION = VALUES(DESCRIPTION), AQUIRERURL = VALUES(AQUIRERURL),
    OAUTHURL = VALUES(OAUTHURL), CARDTOKENURL = VALUES(CARDTOKENURL), SALECLIENTID = VALUES(SALECLIENTID), ACCESSTOKEN = VALUES(ACCESSTOKEN),
    CSMID = VALUES(CSMID), STATUS = 'A';

INSERT INTO SALECLIENTS (SALECLIENTID, CONFIGURATIONID, DESCRIPTION, SALECLIENTKEY) VALUES
  (1, 1, 'Stone sale client', 'stone-client'), (2, 2, 'MundiPagg sale client', 'mundipagg-client'),
  (3, 3, 'Cielo sale client', 'cielo-client'), (4, 4, 'Getnet sale client', 'getnet-client'),
  (5, 5, 'MercadoPago sale client', 'mercadopago-client'), (6, 6, 'PicPay sale client', 'picpay-client')
  ON DUPLICATE KEY UPDATE CONFIGURATIONID = VALUES(CONFIGURATIONID), DESCRIPTION = VALUES(DESCRIPTION),
    SALECLIENTKEY = VALUES(SALECLIENTKEY), STATUS = 'A';

-- TRANSACTIONSTATUSID as in enum Norvorio.Payment.Repositories.Entities.TransactionStatus, with 12 chargeback.
INSERT INTO TRANSACTIONSTATUS (TRANSACTIONSTATUSID, LOCALDESCRIPTION, LOCKS) VALUES
  (0, 'Aguardando pagamento', 0), (1, 'Autorizada', 0), (2, 'Autorização pendente', 0), (3, 'Negada', 0),
  (4, 'Pendente', 0), (6, 'Capturada', 0), (8, 'Cancelada', 1), (11, 'Estornada', 1), (12, 'Chargeback', 0),
  (13, 'Abortada', 0), (20, 'Agendada', 0)
  ON DUPLICATE KEY UPDATE LOCALDESCRIPTION = VALUES(LOCALDESCRIPTION), LOCKS = VALUES(LOCKS);

INSERT INTO TRANSACTIONOPERATIONS (OPERATIONID, LOCALDESCRIPTION) VALUES
  (1, 'Autorização e captura'), (2, 'Autorização'), (3, 'Captura'), (4, 'Cancelamento'), (5, 'Estorno')
  ON DUPLICATE KEY UPDATE LOCALDESCRIPTION = VALUES(LOCALDESCRIPTION);

INSERT INTO ORDERSTATUS (ORDERSTATUSID, LOCALDESCRIPTION) VALUES
  (1, 'Aberto'), (2, 'Fechado'), (3, 'Pago'), (4, 'Pago a maior'), (5, 'Cancelado'), (6, 'Pago parcialmente'), (7, 'Com erro')
  ON DUPLICATE KEY UPDATE LOCALDESCRIPTION = VALUES(LOCALDESCRIPTION);
