/* Stand-in for the native MessageFrameWork.dll, which can't be had here: the channel, message and
   worker entries that src/native/NativeMfw.cs declares and the C# code calls. Channels, routing
   and queues live in this one process; a SharedQueue worker serves on up to maxThreads threads, a
   SerialQueue worker on one, a PolledQueue worker on whichever thread polls it. No lock is held
   while C# code is called. */
#include <pthread.h>
#include <stdlib.h>
#include "mfw_stub.h"

typedef void (*channelCallback)(int channelType, int incoming, int local, const char16_t *remoteName, int open, void *channel);
typedef void (*fragmentCallback)(void *context, bag *params, void *bin, int sbin, void *takeOwnership);
typedef void (*finalCallback)(void *context, int result, bag *response, void *bin, int sbin, void *takeOwnership);
typedef int (*messageHandler)(void *message, const char16_t *operation, bag *params, void *bin, int sbin,
                              bag *response, void *binResp, int sbinResp);
typedef void (*broadcastHandler)(void *message, const char16_t *eventClass, const char16_t *eventName, bag *params);
typedef void (*abortHandler)(void *message);
typedef void (*pollCallback)(const char16_t *workerName);

enum { msgOk = 0, msgError = 1, msgRoutingFailed = 2, msgCancelled = 6 };
enum { SharedQueue = 0, SerialQueue = 1, PolledQueue = 2 };

typedef struct channel
{
    int open, refs;
    char16_t *user, *password;
    struct channel *next;
} channel;

/* A blocked sendMsg: the reply's result and items land here. */
typedef struct waiter
{
    int ready, result;
    bag *response;
} waiter;

typedef struct worker worker;

typedef struct message
{
    worker *worker;
    channel *channel;
    char16_t *operation;
    char16_t *eventClass, *eventName;   /* set for an event */
    bag *params, *response;
    waiter *waiter;
    finalCallback final;
    fragmentCallback fragment;
    void *context;
    int refs;                           /* the handler's run and the reply each hold one */
    int pending, aborted, done;
    long seq;                           /* the order in which messages were queued */
    struct message *next;               /* in the list of live messages */
    struct message *queued;             /* in its worker's queue */
} message;

struct worker
{
    int type;
    char16_t *name;
    messageHandler onMessage;
    broadcastHandler onBroadcast;
    abortHandler onAbort;
    message *head, *tail;
    pthread_cond_t waiting;
    worker *next;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t replied = PTHREAD_COND_INITIALIZER;
static channelCallback onChannel;
static int maxThreads = 4;
static channel *channels;
static worker *workers;
static message *messages;
static long queued;
static pollCallback onPoll;

static channel *openChannel(const char16_t *user, const char16_t *password)
{
    channel *c = calloc(1, sizeof *c);
    c->open = c->refs = 1;
    c->user = u16dup(user);
    c->password = u16dup(password);
    pthread_mutex_lock(&lock);
    c->next = channels;
    channels = c;
    channelCallback cb = onChannel;
    pthread_mutex_unlock(&lock);
    if (cb)
        cb(0, 0, 1, NULL, 1, c);
    return c;
}

EXPORT void mfw_capi_init(void)
{
    pthread_mutex_lock(&lock);
    onChannel = NULL;
    maxThreads = 4;
    pthread_mutex_unlock(&lock);
}

/* Opens the auto channel, which holds its own reference until it is closed. */
EXPORT void mfw_capi_init_ex(channelCallback cb, int threads, const char16_t *name, int flags)
{
    pthread_mutex_lock(&lock);
    onChannel = cb;
    maxThreads = threads;
    pthread_mutex_unlock(&lock);
    openChannel(NULL, NULL);
}

EXPORT channel *mfw_connect_wsnm_sharedmem(void)
{
    return openChannel(NULL, NULL);
}

EXPORT channel *mfw_connect_wsnm_socket(const char16_t *server, const char16_t *domain)
{
    return (server && *server) ? openChannel(NULL, NULL) : NULL;
}

/* A NULL password stands for the current user. */
EXPORT channel *mfw_connect_wsnm_socket_as_user(const char16_t *server, const char16_t *domain,
                                                const char16_t *user, const char16_t *password)
{
    return (server && *server) ? openChannel(user, password) : NULL;
}

EXPORT void mfw_channelAddRef(channel *c)
{
    pthread_mutex_lock(&lock);
    c->refs++;
    pthread_mutex_unlock(&lock);
}

EXPORT void mfw_channelRelease(channel *c)
{
    pthread_mutex_lock(&lock);
    if (--c->refs == 0)
    {
        for (channel **p = &channels; *p; p = &(*p)->next)
        {
            if (*p == c)
            {
                *p = c->next;
                break;
            }
        }
        free(c->user);
        free(c->password);
        free(c);
    }
    pthread_mutex_unlock(&lock);
}

/* Frees m once the handler's run and the reply have both let go of it. */
static void unref(message *m)
{
    pthread_mutex_lock(&lock);
    int left = --m->refs;
    for (message **p = &messages; !left && *p; p = &(*p)->next)
    {
        if (*p == m)
        {
            *p = m->next;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    if (left)
        return;
    mfw_bagRelease(m->params);
    mfw_bagRelease(m->response);
    free(m->operation);
    free(m->eventClass);
    free(m->eventName);
    free(m);
}

/* Completes m's reply once: a waiting sender gets its items and result, an async sender its
   final callback; an aborted message has neither, so its reply is dropped. */
static void reply(message *m, int result, bag *response)
{
    pthread_mutex_lock(&lock);
    if (m->done)
    {
        pthread_mutex_unlock(&lock);
        return;
    }
    m->done = 1;
    if (m->waiter)
    {
        bagCopyItems(m->waiter->response, response);
        m->waiter->result = result;
        m->waiter->ready = 1;
        pthread_cond_broadcast(&replied);
    }
    finalCallback final = m->final;
    void *context = m->context;
    pthread_mutex_unlock(&lock);
    if (final)
        final(context, result, response, NULL, 0, NULL);
    unref(m);
}

/* Gives an async sender its final result with an empty reply. */
static void finalEmpty(finalCallback final, void *context, int result)
{
    bag *none = mfw_bagAlloc();
    final(context, result, none, NULL, 0, NULL);
    mfw_bagRelease(none);
}

/* Aborts each message sent through c that has no reply yet. */
static void abortMessages(channel *c)
{
    for (;;)
    {
        pthread_mutex_lock(&lock);
        message *m = messages;
        while (m && (m->channel != c || m->aborted || m->done))
            m = m->next;
        if (!m)
        {
            pthread_mutex_unlock(&lock);
            return;
        }
        m->aborted = 1;
        if (m->waiter)
        {
            m->waiter->result = msgCancelled;
            m->waiter->ready = 1;
            m->waiter = NULL;
            pthread_cond_broadcast(&replied);
        }
        finalCallback final = m->final;
        void *context = m->context;
        abortHandler onAbort = m->pending ? m->worker->onAbort : NULL;
        m->final = NULL;
        m->fragment = NULL;
        m->refs++;
        pthread_mutex_unlock(&lock);
        if (final)
            finalEmpty(final, context, msgCancelled);
        if (onAbort)
            onAbort(m);
        unref(m);
    }
}

/* Closes an open channel once: its messages are aborted, the channel callback told, and the
   reference that connect gave dropped. */
EXPORT void mfw_close(channel *c)
{
    pthread_mutex_lock(&lock);
    int wasOpen = c->open;
    c->open = 0;
    channelCallback cb = onChannel;
    pthread_mutex_unlock(&lock);
    if (!wasOpen)
        return;
    abortMessages(c);
    if (cb)
        cb(0, 0, 1, NULL, 0, c);
    mfw_channelRelease(c);
}

EXPORT void mfw_capi_exit(void)
{
    for (;;)
    {
        pthread_mutex_lock(&lock);
        channel *c = channels;
        while (c && !c->open)
            c = c->next;
        pthread_mutex_unlock(&lock);
        if (!c)
            break;
        mfw_close(c);
    }
    pthread_mutex_lock(&lock);
    onChannel = NULL;
    pthread_mutex_unlock(&lock);
}

/* Runs m's handler on the calling thread; its reply is complete when it returns, unless marked
   pending. */
static void dispatch(message *m)
{
    worker *w = m->worker;
    if (m->eventName)
    {
        w->onBroadcast(m, m->eventClass, m->eventName, m->params);
        reply(m, msgOk, m->response);
    }
    else
    {
        int ok = w->onMessage(m, m->operation, m->params, NULL, 0, m->response, NULL, 0);
        pthread_mutex_lock(&lock);
        int pending = m->pending;
        pthread_mutex_unlock(&lock);
        if (!pending)
            reply(m, ok ? msgOk : msgError, m->response);
    }
    unref(m);
}

/* Under the lock: the oldest message queued to w, taken off its queue. */
static message *take(worker *w)
{
    message *m = w->head;
    w->head = m->queued;
    if (!w->head)
        w->tail = NULL;
    return m;
}

static void *serve(void *arg)
{
    worker *w = arg;
    pthread_mutex_lock(&lock);
    for (;;)
    {
        while (!w->head)
            pthread_cond_wait(&w->waiting, &lock);
        message *m = take(w);
        pthread_mutex_unlock(&lock);
        dispatch(m);
        pthread_mutex_lock(&lock);
    }
    return NULL;
}

/* Under the lock: the worker of that name, or NULL. */
static worker *findWorker(const char16_t *name)
{
    worker *w = workers;
    while (w && !u16eq(w->name, name))
        w = w->next;
    return w;
}

EXPORT int mfw_addWorker(int flags, const char16_t *name, const char16_t *description,
                         messageHandler onMessage, broadcastHandler onBroadcast, abortHandler onAbort)
{
    pthread_mutex_lock(&lock);
    if (!name || !*name || findWorker(name))
    {
        pthread_mutex_unlock(&lock);
        return 0;
    }
    worker *w = calloc(1, sizeof *w);
    w->type = flags & 3;
    w->name = u16dup(name);
    w->onMessage = onMessage;
    w->onBroadcast = onBroadcast;
    w->onAbort = onAbort;
    pthread_cond_init(&w->waiting, NULL);
    w->next = workers;
    workers = w;
    int threads = (w->type == SharedQueue) ? maxThreads : (w->type == SerialQueue) ? 1 : 0;
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < threads; i++)
    {
        pthread_t thread;
        pthread_create(&thread, NULL, serve, w);
        pthread_detach(thread);
    }
    return 1;
}

/* Under the lock: queues a new message for w, sent through c. */
static message *queue(worker *w, channel *c, bag *params)
{
    message *m = calloc(1, sizeof *m);
    m->worker = w;
    m->channel = c;
    m->params = params;
    bagAddRef(params);
    m->response = mfw_bagAlloc();
    m->refs = 2;
    m->seq = queued++;
    m->next = messages;
    messages = m;
    if (w->tail)
        w->tail->queued = m;
    else
        w->head = m;
    w->tail = m;
    pthread_cond_signal(&w->waiting);
    return m;
}

/* Tells the poll callback that an item waits for w, if w is polled. */
static void notify(worker *w)
{
    pthread_mutex_lock(&lock);
    pollCallback cb = (w && w->type == PolledQueue) ? onPoll : NULL;
    pthread_mutex_unlock(&lock);
    if (cb)
        cb(w->name);
}

/* Under the lock: queues a request for the worker named service and gives that worker, or gives
   NULL when the channel is NULL or closed or no worker holds the name. */
static worker *route(const char16_t *service, const char16_t *operation, bag *params, channel *c,
                     waiter *waiter, finalCallback final, fragmentCallback fragment, void *context)
{
    worker *w = (c && c->open) ? findWorker(service) : NULL;
    if (!w)
        return NULL;
    message *m = queue(w, c, params);
    m->operation = u16dup(operation);
    m->waiter = waiter;
    m->final = final;
    m->fragment = fragment;
    m->context = context;
    return w;
}

/* Sends a request and waits for its reply. */
static int send(const char16_t *service, const char16_t *operation, bag *params, bag *response,
                channel *c, fragmentCallback fragment, void *context)
{
    waiter wait = { 0, 0, response };
    pthread_mutex_lock(&lock);
    worker *w = route(service, operation, params, c, &wait, NULL, fragment, context);
    pthread_mutex_unlock(&lock);
    if (!w)
        return msgRoutingFailed;
    notify(w);
    pthread_mutex_lock(&lock);
    while (!wait.ready)
        pthread_cond_wait(&replied, &lock);
    pthread_mutex_unlock(&lock);
    return wait.result;
}

EXPORT int mfw_sendMsg(const char16_t *service, const char16_t *operation, bag *params, bag *response, channel *c)
{
    return send(service, operation, params, response, c, NULL, NULL);
}

EXPORT int mfw_sendMsgEx(const char16_t *service, const char16_t *operation, bag *params, bag *response, channel *c,
                         fragmentCallback cb, void *context, int timeout, void *waitHandle,
                         void *bin, int sbin, int takeOwnership, void *pbinResp, void *sbinResp, const char16_t *msgid)
{
    return send(service, operation, params, response, c, cb, context);
}

EXPORT void mfw_sendAsyncMsg(const char16_t *service, const char16_t *operation, bag *params, channel *c,
                             finalCallback cbFinal, fragmentCallback cbFragment, void *context,
                             void *bin, int sbin, int takeOwnership, const char16_t *msgid)
{
    pthread_mutex_lock(&lock);
    worker *w = route(service, operation, params, c, NULL, cbFinal, cbFragment, context);
    pthread_mutex_unlock(&lock);
    if (!w)
        finalEmpty(cbFinal, context, msgRoutingFailed);
    notify(w);
}

EXPORT void mfw_postMsg(const char16_t *service, const char16_t *operation, bag *params, channel *c)
{
    pthread_mutex_lock(&lock);
    worker *w = route(service, operation, params, c, NULL, NULL, NULL, NULL);
    pthread_mutex_unlock(&lock);
    notify(w);
}

/* Queues the event to every worker with a broadcast handler. */
EXPORT void mfw_broadcast(const char16_t *eventClass, const char16_t *eventName, bag *params, channel *c)
{
    pthread_mutex_lock(&lock);
    worker *first = (c && c->open) ? workers : NULL;
    for (worker *w = first; w; w = w->next)
    {
        if (w->onBroadcast)
        {
            message *m = queue(w, c, params);
            m->eventClass = u16dup(eventClass);
            m->eventName = u16dup(eventName);
        }
    }
    pthread_mutex_unlock(&lock);
    /* workers are only ever put in front, so the list from first on stays as it was */
    for (worker *w = first; w; w = w->next)
    {
        if (w->onBroadcast)
            notify(w);
    }
}

EXPORT const char16_t *mfw_msgServiceName(message *m)
{
    return m->worker->name;
}

EXPORT const char16_t *mfw_msgOperationName(message *m)
{
    return m->operation;
}

EXPORT bag *mfw_msgParameterBag(message *m)
{
    return m->params;
}

EXPORT int mfw_msgIsAborted(message *m)
{
    pthread_mutex_lock(&lock);
    int aborted = m->aborted;
    pthread_mutex_unlock(&lock);
    return aborted;
}

/* Hands params at once to the sender's fragment callback, if it gave one. */
EXPORT void mfw_msgSendResponseFragment(message *m, bag *params, void *bin, int sbin, int takeOwnership)
{
    pthread_mutex_lock(&lock);
    fragmentCallback fragment = m->done ? NULL : m->fragment;
    void *context = m->context;
    pthread_mutex_unlock(&lock);
    if (fragment)
        fragment(context, params, NULL, 0, NULL);
}

EXPORT void mfw_msgMarkPending(message *m)
{
    pthread_mutex_lock(&lock);
    m->pending = 1;
    pthread_mutex_unlock(&lock);
}

EXPORT void mfw_msgSendResponse(message *m, int fOk, bag *params, void *bin, int sbin, int takeOwnership)
{
    reply(m, fOk ? msgOk : msgError, params);
}

EXPORT void mfw_workerPollNotif(pollCallback cb)
{
    pthread_mutex_lock(&lock);
    onPoll = cb;
    pthread_mutex_unlock(&lock);
}

/* Handles on this thread the oldest item queued to the polled worker of that name, or to any
   polled worker when name is NULL; 0 when none waits. */
EXPORT int mfw_workerPoll(const char16_t *name)
{
    worker *pick = NULL;
    pthread_mutex_lock(&lock);
    for (worker *w = workers; w; w = w->next)
    {
        if (w->type == PolledQueue && w->head && (name ? u16eq(w->name, name) : !pick || w->head->seq < pick->head->seq))
            pick = w;
    }
    message *m = pick ? take(pick) : NULL;
    pthread_mutex_unlock(&lock);
    if (m)
        dispatch(m);
    return m != NULL;
}
