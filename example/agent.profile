# The agent profile for the example program (see the README).
introscope.agent.blame.type=boundary
introscope.agent.urlgroup.keys=orders
introscope.agent.urlgroup.group.orders.pathprefix=/shop/orders/*
introscope.agent.urlgroup.group.orders.format=/shop/orders/{param:id}
introscope.agent.asp.disableHttpProperties=false
introscope.agent.transactiontracer.userid.method=HttpContext.User.Identity.Name
introscope.agent.transactiontracer.parameter.httprequest.headers=User-Agent
