#!/usr/bin/env python3
"""Stand-in for the outside payment gateways (Cielo, Getnet, MercadoPago, PicPay) and for the merchant's
clientUrl, for local runs and tests only; it is not the vendors' servers. One HTTP server on 127.0.0.1
(port from argv[1], else GATEWAY_PORT, else 8091) answering the calls the service's own clients make,
each answer computed from the request and from what it keeps in memory. A card is valid when its number
passes the Luhn check and its expiry is not past; a Cielo sale of a card ending in 2 is not authorized, and a Cielo
debit sale is captured when authorized (Status 2). Pix and PicPay charges stay unpaid until a call to
/control/... pays them (only tests or a person make that call); it then notifies the service as the
gateway would. Cielo paths are also answered without the /cielo prefix, because CreditCielo's HttpClient
calls use paths with a leading slash, which drop the path part of AquirerUrl."""
import base64, datetime, json, math, os, random, re, struct, sys, urllib.error, urllib.request, uuid, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, urlsplit

CARDS, SALES, GN_TOKENS, GN_CARDS, MP, PREFS, PP, CLIENT = {}, {}, set(), {}, {}, {}, {}, []
MP_IDS = iter(range(random.randint(10 ** 9, 2 * 10 ** 9), 10 ** 12))


def now():
    return datetime.datetime.now().astimezone().isoformat(timespec='milliseconds')


def digits(n):
    return ''.join(random.choice('0123456789') for _ in range(n))


def card_problem(number, month, year):
    """None for a valid card, else 'number' (not a Luhn-valid card number) or 'expired'."""
    n = str(number or '')
    if not (n.isdigit() and 12 <= len(n) <= 19):
        return 'number'
    s = sum(d if i % 2 == 0 else (2 * d - 9 if d > 4 else 2 * d) for i, d in enumerate(map(int, reversed(n))))
    if s % 10:
        return 'number'
    try:
        m, y = int(month), int(year)
    except (TypeError, ValueError):
        return 'expired'
    y += 2000 if y < 100 else 0
    t = datetime.date.today()
    return 'expired' if not 1 <= m <= 12 or (y, m) < (t.year, t.month) else None


def mask(n):
    n = str(n)
    return n[:6] + '*' * (len(n) - 10) + n[-4:]


def png(text):
    """A PNG drawing the bits of text (a picture of the payment's QR content, not a scannable QR code)."""
    bits = ''.join(format(b, '08b') for b in text.encode())
    n, s = math.isqrt(len(bits)) + 1, 4
    rows = b''.join(b'\0' + bytes(0 if bits[(y // s) * n + x // s:(y // s) * n + x // s + 1] == '1' else 255
                                  for x in range(n * s)) for y in range(n * s))
    chunk = lambda t, d: struct.pack('>I', len(d)) + t + d + struct.pack('>I', zlib.crc32(t + d))
    return base64.b64encode(b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', n * s, n * s, 8, 0, 0, 0, 0))
                            + chunk(b'IDAT', zlib.compress(rows)) + chunk(b'IEND', b'')).decode()


def pix_code(key, amount, txid):
    """A Pix 'copia e cola' (EMV) payload for the charge, with its CRC16."""
    emv = lambda *f: ''.join('%s%02d%s' % (i, len(v), v) for i, v in f)
    s = emv(('00', '01'), ('26', emv(('00', 'br.gov.bcb.pix'), ('01', key))), ('52', '0000'), ('53', '986'),
            ('54', '%.2f' % amount), ('58', 'BR'), ('59', 'NORVORIO'), ('60', 'SAO PAULO'), ('62', emv(('05', txid)))) + '6304'
    crc = 0xFFFF
    for b in s.encode():
        crc ^= b << 8
        for _ in range(8):
            crc = (crc << 1 ^ 0x1021 if crc & 0x8000 else crc << 1) & 0xFFFF
    return s + '%04X' % crc


def post(url, obj):
    """POSTs obj as JSON, as the gateway's notification would; returns the HTTP status or the error."""
    req = urllib.request.Request(url, json.dumps(obj).encode(), {'Content-Type': 'application/json'}, method='POST')
    try:
        with urllib.request.build_opener(urllib.request.ProxyHandler({})).open(req, timeout=120) as r:
            return r.status
    except urllib.error.HTTPError as e:
        return e.code
    except Exception as e:
        return str(e)


# ---- Cielo (headers MerchantId, MerchantKey) ----
def cielo_auth(h):
    return h.headers.get('MerchantId') and h.headers.get('MerchantKey')


def cielo_err(code, message, status=400):
    return status, [{'Code': code, 'Message': message}]


def cielo_check(card):
    """(ReturnCode, ReturnMessage) for a card: "00" valid, "14" invalid number, "54" expired."""
    m, _, y = str(card.get('ExpirationDate') or '').partition('/')
    p = card_problem(card.get('CardNumber'), m, y)
    return {None: ('00', 'Transacao autorizada'), 'number': ('14', 'Cartao invalido'), 'expired': ('54', 'Cartao vencido')}[p]


def cielo_card(h, q, b):
    if not cielo_auth(h):
        return cielo_err(114, 'MerchantId/MerchantKey required', 401)
    if not b.get('CardNumber') or not b.get('ExpirationDate'):
        return cielo_err(126, 'CardNumber and ExpirationDate are required')
    token = str(uuid.uuid4())
    CARDS[token] = {k: b.get(k) for k in ('CardNumber', 'Holder', 'ExpirationDate', 'Brand')}
    return 201, {'CardToken': token, 'Links': {'Method': 'GET', 'Rel': 'self', 'Href': h.base() + '/cielo/1/card/' + token}}


def cielo_zeroauth(h, q, b):
    if not cielo_auth(h):
        return cielo_err(114, 'MerchantId/MerchantKey required', 401)
    code, msg = cielo_check((CARDS.get(b['CardToken']) if b.get('CardToken') else b) or {})
    return 200, {'Valid': code == '00', 'ReturnCode': code, 'ReturnMessage': msg, 'IssuerTransactionId': digits(15)}


def cielo_sale(h, q, b):
    if not cielo_auth(h):
        return cielo_err(114, 'MerchantId/MerchantKey required', 401)
    p = b.get('Payment') or {}
    kind = p.get('Type')
    if not b.get('MerchantOrderId') or kind not in ('CreditCard', 'DebitCard') or not p.get(kind):
        return cielo_err(126, 'MerchantOrderId, Payment.Type and its card are required')
    given = p[kind]
    card = (CARDS.get(given['CardToken']) if given.get('CardToken') else given) or {}
    code, msg = cielo_check(card)
    if code == '00' and str(card.get('CardNumber')).endswith('2'):  # as in Cielo's sandbox: a card ending in 2 is not authorized
        code, msg = '05', 'Nao Autorizada'
    token = given.get('CardToken')
    if code == '00' and not token and given.get('SaveCard'):
        token = str(uuid.uuid4())
        CARDS[token] = {k: card.get(k) for k in ('CardNumber', 'Holder', 'ExpirationDate', 'Brand')}
    sale = {'PaymentId': str(uuid.uuid4()), 'Type': kind, 'Amount': p.get('Amount') or 0, 'Installments': p.get('Installments') or 1,
            'Authenticate': bool(p.get('Authenticate')), 'Currency': 'BRL', 'Country': 'BRA', 'ReceivedDate': now(),
            'Tid': digits(20), 'ProofOfSale': digits(6), 'AuthorizationCode': digits(6) if code == '00' else None,
            'Status': (2 if kind == 'DebitCard' else 1) if code == '00' else 3, 'ReturnCode': '4' if code == '00' else code,
            'ReturnMessage': 'Operacao realizada com sucesso' if code == '00' else msg,
            kind: {'CardNumber': mask(card.get('CardNumber') or ''), 'Holder': card.get('Holder'), 'ExpirationDate': card.get('ExpirationDate'),
                   'SaveCard': bool(given.get('SaveCard')), 'Brand': given.get('Brand') or card.get('Brand'), 'CardToken': token}}
    SALES[sale['PaymentId']] = sale
    return 201, {'MerchantOrderId': b['MerchantOrderId'], 'Customer': b.get('Customer'), 'Payment': sale}


def cielo_change(h, pid, allowed, status, code):
    if not cielo_auth(h):
        return cielo_err(114, 'MerchantId/MerchantKey required', 401)
    sale = SALES.get(pid)
    if not sale:
        return cielo_err(308, 'Payment not found', 404)
    ok = sale['Status'] in allowed
    if ok:
        sale['Status'] = status
    return (200 if ok else 400), {'Status': sale['Status'], 'ReasonCode': 0 if ok else 7,
                                  'ReasonMessage': 'Successful' if ok else 'Denied', 'ReturnCode': code if ok else sale['ReturnCode'],
                                  'ReturnMessage': 'Operation Successful' if ok else 'Transaction not available for this operation',
                                  'Tid': sale['Tid'], 'ProofOfSale': sale['ProofOfSale'], 'AuthorizationCode': sale['AuthorizationCode']}


def cielo_capture(h, q, b, pid):
    return cielo_change(h, pid, (1,), 2, '6')


def cielo_void(h, q, b, pid):
    return cielo_change(h, pid, (1, 2), 10, '9')


def cielo_3ds_token(h, q, b):
    if not re.fullmatch(r'Basic \S+', h.headers.get('Authorization') or ''):
        return 401, {'error': 'invalid_client', 'error_description': 'Basic authorization required'}
    return 201, {'access_token': base64.b64encode(os.urandom(48)).decode(), 'token_type': 'bearer', 'expires_in': 1800}


# ---- Getnet (OAuth client credentials, Bearer token) ----
def getnet_bearer(h):
    return (h.headers.get('Authorization') or '').partition(' ')[2] in GN_TOKENS


def getnet_token(h, q, b):
    auth = h.headers.get('Authorization') or ''
    try:
        cid, _, secret = base64.b64decode(auth.partition(' ')[2]).decode().partition(':')
    except ValueError:
        cid = secret = ''
    if not auth.startswith('Basic ') or not cid or not secret or b.get('grant_type') != 'client_credentials':
        return 401, {'error': 'invalid_client', 'error_description': 'client_id, client_secret and grant_type=client_credentials required'}
    token = str(uuid.uuid4())
    GN_TOKENS.add(token)
    return 200, {'access_token': token, 'token_type': 'Bearer', 'expires_in': 3600, 'scope': b.get('scope') or 'oob'}


def getnet_err(status, name, message):
    return status, {'message': message, 'name': name, 'status_code': status, 'details': []}


def getnet_card(h, q, b):
    if not getnet_bearer(h):
        return getnet_err(401, 'UNAUTHORIZED', 'Invalid access token')
    if not str(b.get('card_number') or '').isdigit():
        return getnet_err(400, 'BAD_REQUEST', 'card_number is required')
    token = uuid.uuid4().hex + uuid.uuid4().hex
    GN_CARDS[token] = str(b['card_number'])
    return 201, {'number_token': token}


def getnet_credit(h, q, b):
    if not getnet_bearer(h):
        return getnet_err(401, 'UNAUTHORIZED', 'Invalid access token')
    card = (b.get('credit') or {}).get('card') or {}
    order = b.get('order') or {}
    if not b.get('seller_id') or not b.get('amount') or not order.get('order_id') or not card.get('number_token'):
        return getnet_err(400, 'BAD_REQUEST', 'seller_id, amount, order.order_id and credit.card.number_token are required')
    pid = str(uuid.uuid4())
    p = card_problem(GN_CARDS.get(card['number_token']), card.get('expiration_month'), card.get('expiration_year'))
    if p:
        code, text = ('PAYMENTS-014', 'Cartao invalido') if p == 'number' else ('PAYMENTS-033', 'Cartao vencido')
        return 402, {'message': 'Transaction not approved', 'name': 'NOT_APPROVED', 'status_code': 402,
                     'details': [{'status': 'DENIED', 'error_code': code, 'description': text, 'description_detail': text,
                                  'payment_id': pid, 'authorization_code': None, 'terminal_nsu': digits(6),
                                  'acquirer_transaction_id': digits(10)}]}
    return 200, {'payment_id': pid, 'seller_id': b['seller_id'], 'amount': b['amount'], 'currency': b.get('currency'),
                 'order_id': order['order_id'], 'status': 'APPROVED', 'received_at': now(),
                 'credit': {'delayed': False, 'authorization_code': digits(6), 'authorized_at': now(), 'reason_code': '0',
                            'reason_message': 'transaction approved', 'acquirer': 'GETNET', 'soft_descriptor': (b.get('credit') or {}).get('soft_descriptor'),
                            'brand': card.get('brand'), 'terminal_nsu': digits(6), 'acquirer_transaction_id': digits(10),
                            'transaction_id': digits(20)}}


# ---- MercadoPago (Bearer token) ----
def mp_auth(h):
    return re.fullmatch(r'Bearer \S+', h.headers.get('Authorization') or '')


def mp_err(status, message):
    return status, {'message': message, 'error': {400: 'bad_request', 401: 'unauthorized', 404: 'not_found'}.get(status, 'error'),
                    'status': status, 'cause': []}


def mp_create(h, q, b):
    if not mp_auth(h):
        return mp_err(401, 'invalid access token')
    amount = b.get('transaction_amount')
    if not isinstance(amount, (int, float)) or amount <= 0 or b.get('payment_method_id') != 'pix':
        return mp_err(400, 'transaction_amount > 0 and payment_method_id "pix" are required')
    pid = next(MP_IDS)
    key = str(uuid.uuid5(uuid.NAMESPACE_URL, h.headers['Authorization']))
    code = pix_code(key, amount, str(pid))
    MP[pid] = {'id': pid, 'date_created': now(), 'date_last_updated': now(), 'status': 'pending', 'status_detail': 'pending_waiting_transfer',
               'payment_method_id': 'pix', 'payment_type_id': 'bank_transfer', 'transaction_amount': amount, 'currency_id': 'BRL',
               'description': b.get('description'), 'external_reference': b.get('external_reference'),
               'notification_url': b.get('notification_url'), 'payer': b.get('payer'),
               'point_of_interaction': {'type': 'PIX', 'transaction_data': {'qr_code': code, 'qr_code_base64': png(code)}}}
    return 201, MP[pid]


def mp_get(h, q, b, pid):
    if not mp_auth(h):
        return mp_err(401, 'invalid access token')
    p = MP.get(int(pid))
    return (200, p) if p else mp_err(404, 'Payment not found')


def mp_search(h, q, b):
    if not mp_auth(h):
        return mp_err(401, 'invalid access token')
    found = [p for p in MP.values() if 'external_reference' not in q or p['external_reference'] == q['external_reference']]
    return 200, {'paging': {'total': len(found), 'limit': 30, 'offset': 0}, 'results': found[:30]}


def mp_preference(h, q, b):
    if not mp_auth(h):
        return mp_err(401, 'invalid access token')
    items = b.get('items') or []
    if not items or any(not isinstance(i.get('unit_price'), (int, float)) or i['unit_price'] <= 0 for i in items):
        return mp_err(400, 'items with unit_price > 0 are required')
    pref = dict(b, id='%s-%s' % (h.headers['Authorization'].split('-')[-1], uuid.uuid4()), date_created=now())
    pref['init_point'] = h.base() + '/checkout/v1/redirect?pref_id=' + pref['id']
    PREFS[pref['id']] = pref
    return 201, pref


def control_mp_pay(h, q, b, pid):
    """Pays a pending Pix payment (or a checkout preference, creating its payment), then POSTs the
    notification to its notification_url with ?topic=payment&id=..."""
    if pid in PREFS:
        pref = PREFS.pop(pid)
        amount = sum(i['unit_price'] * (i.get('quantity') or 1) for i in pref['items'])
        p = {'id': next(MP_IDS), 'date_created': now(), 'status': 'pending', 'payment_method_id': 'pix', 'transaction_amount': amount,
             'currency_id': 'BRL', 'external_reference': pref.get('external_reference'), 'notification_url': pref.get('notification_url')}
        MP[p['id']] = p
    else:
        p = MP.get(int(pid)) if pid.isdigit() else None
    if not p or p['status'] != 'pending':
        return 404 if not p else 409, {'message': 'no pending payment ' + pid}
    p.update(status='approved', status_detail='accredited', date_approved=now(), date_last_updated=now())
    url = p.get('notification_url')
    sent = post(url + ('&' if '?' in url else '?') + 'topic=payment&id=%d' % p['id'], {'resource': str(p['id']), 'topic': 'payment'}) if url else None
    return 200, {'id': p['id'], 'status': p['status'], 'notification_url': url, 'notification_status': sent}


# ---- PicPay (header x-picpay-token) ----
def pp_get(h, ref):
    if not h.headers.get('x-picpay-token'):
        return None, (401, {'message': 'x-picpay-token required'})
    p = PP.get(ref)
    return p, (None if p else (404, {'message': 'Payment not found'}))


def pp_create(h, q, b):
    if not h.headers.get('x-picpay-token'):
        return 401, {'message': 'x-picpay-token required'}
    missing = [f for f in ('referenceId', 'callbackUrl', 'value', 'buyer') if not b.get(f)]
    if missing or not isinstance(b['value'], (int, float)) or b['value'] <= 0 or str(b['referenceId']) in PP:
        return 422, {'message': 'Invalid request', 'errors': [{'field': f, 'message': 'required'} for f in missing]
                     or [{'field': 'referenceId/value', 'message': 'referenceId already used or value not positive'}]}
    ref = str(b['referenceId'])
    url = h.base() + '/picpay/checkout/' + base64.urlsafe_b64encode(ref.encode()).decode().rstrip('=')
    PP[ref] = {'referenceId': ref, 'callbackUrl': b['callbackUrl'], 'value': b['value'], 'status': 'created', 'paymentUrl': url}
    return 200, dict({'referenceId': ref, 'paymentUrl': url, 'qrcode': {'content': url, 'base64': 'data:image/png;base64,' + png(url)}},
                     **({'expiresAt': b['expiresAt']} if b.get('expiresAt') else {}))


def pp_status(h, q, b, ref):
    p, err = pp_get(h, ref)
    return err or (200, {k: p.get(k) for k in ('referenceId', 'status', 'authorizationId') if p.get(k)})


def pp_cancel(h, q, b, ref):
    p, err = pp_get(h, ref)
    if err:
        return err
    if p['status'] not in ('created', 'paid'):
        return 422, {'message': 'Payment already ' + p['status']}
    if p['status'] == 'paid' and b.get('authorizationId') != p['authorizationId']:
        return 422, {'message': 'authorizationId does not match'}
    p.update(status='refunded' if p['status'] == 'paid' else 'expired', cancellationId=uuid.uuid4().hex[:24])
    return 200, {'referenceId': ref, 'cancellationId': p['cancellationId']}


def control_pp_pay(h, q, b, ref):
    """Pays a created PicPay payment, then POSTs {referenceId, authorizationId} to its callbackUrl."""
    p = PP.get(ref)
    if not p or p['status'] != 'created':
        return 404 if not p else 409, {'message': 'no unpaid payment ' + ref}
    p.update(status='paid', authorizationId=uuid.uuid4().hex[:24])
    sent = post(p['callbackUrl'], {'referenceId': ref, 'authorizationId': p['authorizationId']})
    return 200, {'referenceId': ref, 'status': 'paid', 'authorizationId': p['authorizationId'], 'callback_status': sent}


# ---- the merchant's clientUrl ----
def client_notify(h, q, b):
    CLIENT.append({'received_at': now(), 'body': b})
    return 200, {'received': True}


ROUTES = [  # (method, path pattern, handler); groups of the pattern are passed after the body
    ('POST', r'(?:/cielo)?/1/card', cielo_card),
    ('POST', r'(?:/cielo)?/1/zeroauth', cielo_zeroauth),
    ('POST', r'(?:/cielo)?/1/sales/?', cielo_sale),
    ('PUT', r'(?:/cielo)?/1/sales/([^/]+)/capture', cielo_capture),
    ('PUT', r'(?:/cielo)?/1/sales/([^/]+)/void', cielo_void),
    ('POST', r'(?:/cielo)?/v2/auth/token', cielo_3ds_token),
    ('POST', r'/getnet/auth/oauth/v2/token', getnet_token),
    ('POST', r'/getnet/v1/tokens/card', getnet_card),
    ('POST', r'/getnet/v1/payments/credit', getnet_credit),
    ('POST', r'/v1/payments', mp_create),
    ('GET', r'/v1/payments/search', mp_search),
    ('GET', r'/v1/payments/(\d+)', mp_get),
    ('POST', r'/checkout/preferences', mp_preference),
    ('POST', r'/picpay/payments', pp_create),
    ('GET', r'/picpay/payments/([^/]+)/status', pp_status),
    ('POST', r'/picpay/payments/([^/]+)/cancellations', pp_cancel),
    ('POST', r'/client/notify', client_notify),
    ('GET', r'/control/client', lambda h, q, b: (200, CLIENT)),
    ('POST', r'/control/mercadopago/([^/]+)/pay', control_mp_pay),
    ('POST', r'/control/picpay/([^/]+)/pay', control_pp_pay),
]


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def base(self):
        return 'http://' + self.headers.get('Host', '%s:%d' % self.server.server_address)

    def serve(self, method):
        url = urlsplit(self.path)
        raw = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        try:
            if 'x-www-form-urlencoded' in (self.headers.get('Content-Type') or ''):
                body = dict(parse_qsl(raw.decode()))
            else:
                body = json.loads(raw) if raw.strip() else {}
        except ValueError:
            body = None
        for m, pattern, handler in ROUTES:
            match = re.fullmatch(pattern, re.sub('/+', '/', url.path))
            if m == method and match:
                status, answer = handler(self, dict(parse_qsl(url.query)), body, *match.groups()) if isinstance(body, dict) \
                    else (400, {'message': 'the body is not a JSON object'})
                break
        else:
            status, answer = 404, {'message': 'no such path: %s %s' % (method, url.path)}
        data = json.dumps(answer, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.serve('GET')

    def do_POST(self):
        self.serve('POST')

    def do_PUT(self):
        self.serve('PUT')


if __name__ == '__main__':
    port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get('GATEWAY_PORT', 8091))
    ThreadingHTTPServer(('127.0.0.1', port), Handler).serve_forever()
